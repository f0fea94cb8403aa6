/*
 * Static helpers used across the submitter. They cover hashing and AES encryption of strings,
 * keyword and title clean-up, a letter-based hex code for filenames carried in keywords, and
 * byte-level search-and-replace of titles inside EPS streams. They also cover substring parsing,
 * time conversion, random values, cookie seeding, and typed checks of JSON fields. The hash
 * helpers share one MD5, one SHA1 and one SHA256 instance and lock each around use. The JSON
 * checks come in two shapes: bool methods that fill an OperationError through a ref parameter, and
 * OperationResult methods that call them and return the error as the result. EPS titles flow from
 * ChangeEPSTitle through ReplaceBinaryFragmentsInStream into GetNextFragmentPosition.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using StockSubmitter.Net;
using SyncLib.Debug;
namespace StockSubmitter.Common
{
  static partial class Tools
  {
    // AES internals
    static byte[][] GetAESHashKeys(string key)
    {
      // Both the key and the IV come from SHA-256 of the UTF-8 key text. Hashing the same bytes
      // twice gives the same digest, so the IV is the first 16 bytes of the 32-byte key. Element 0
      // is the key and element 1 the IV, which is the order AESEncrypt reads them in.
      byte[] keyarr = Encoding.UTF8.GetBytes(key);
      using (var sha = System.Security.Cryptography.SHA256.Create())
      {
        byte[] keyhash = sha.ComputeHash(keyarr);
        byte[] ivfull = sha.ComputeHash(keyarr);
        Array.Resize(ref ivfull, 16);
        return new byte[][] {keyhash,ivfull};
      }
    }

    /// <summary>
    /// Encrypts with the platform Aes defaults (CBC mode, PKCS7 padding), so a 32-byte key gives
    /// AES-256. The text is written through a StreamWriter, which encodes it as UTF-8, and the
    /// ciphertext is returned as Base64.
    /// </summary>
    static string EncryptStringToBytesAES(string s, byte[] key, byte[] iv)
    {
      using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
      {
        aes.Key = key;
        aes.IV = iv;
        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        // Create the streams used for encryption.
        using (var msEncrypt = new System.IO.MemoryStream())
        {
          using (var csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
          using (var swEncrypt = new System.IO.StreamWriter(csEncrypt))
          {
            swEncrypt.Write(s);
          }
          // Runs only after the inner using blocks have closed. Disposing the writer and the
          // CryptoStream flushes the final padded block into msEncrypt, so reading inside them
          // would return a truncated ciphertext.
          return Convert.ToBase64String(msEncrypt.ToArray());
        }
      }
    }

    /// <summary>
    /// The key and IV depend only on the key string, so the same key and data always produce the
    /// same Base64 output.
    /// </summary>
    public static string AESEncrypt(string key, string data)
    {
      var a = GetAESHashKeys(key);
      return EncryptStringToBytesAES(data, a[0], a[1]);
    }

    /// <summary>
    /// Locks the shared md5 instance because a HashAlgorithm keeps internal state between calls.
    /// BitConverter gives "0A-1B-..."; dropping the dashes leaves 32 uppercase hex digits.
    /// </summary>
    public static string GetMD5(string s)
    {
      lock (md5)
        return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "", StringComparison.Ordinal);
    }

    public static string GetMD5(byte[] data)
    {
      lock (md5)
        return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// Base64 of the 16-byte digest is 24 characters and ends in "==".
    /// </summary>
    public static string GetMD5Base64(byte[] data)
    {
      lock (md5)
        return Convert.ToBase64String(md5.ComputeHash(data));
    }

    /// <summary>
    /// Lowercase hex, 64 characters, unlike the uppercase MD5 and SHA1 helpers.
    /// </summary>
    public static string GetSHA256(byte[] data)
    {
      lock (sha256)
        return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// The alphabet is altered after encoding: '/' becomes '-', '+' becomes '_' and '=' padding is
    /// dropped. A 32-byte digest encodes to 44 characters with one '=', so the result is 43
    /// characters.
    /// </summary>
    public static string GetSHA256Base64(byte[] data)
    {
      lock (sha256)
        return Convert.ToBase64String(sha256.ComputeHash(data)).Replace("/", "-", StringComparison.Ordinal).Replace("+", "_", StringComparison.Ordinal).Replace("=", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// Standard Base64 with padding, 44 characters for the 32-byte digest.
    /// </summary>
    public static string GetSHA256Base64Original(byte[] data)
    {
      lock (sha256)
        return Convert.ToBase64String(sha256.ComputeHash(data));
    }

    /// <summary>
    /// Both key and data are taken as UTF-8 text, and the result is lowercase hex. GetHMACSHA256
    /// below instead reads the key as hex and the data as ASCII, so the two give different results
    /// for the same strings.
    /// </summary>
    public static string GetHMACSHA256StrKey(string data, string key)
    {
      var encoding = new System.Text.UTF8Encoding();
      var keyByte = encoding.GetBytes(key);
      using (var hmacsha256 = new HMACSHA256(keyByte))
      {
        byte[] messageBytes = encoding.GetBytes(data);
        return BitConverter.ToString(hmacsha256.ComputeHash(messageBytes)).Replace("-", "", StringComparison.Ordinal).ToLower();
      }
    }

    /// <summary>
    /// Uses ASCII bytes, so any non-ASCII character is hashed as '?'; the result is 40 uppercase
    /// hex digits.
    /// </summary>
    public static string GetSHA1(string s)
    {
      byte[] retVal;
      lock (sha1)
        retVal = sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(s));
      return BitConverter.ToString(retVal).Replace("-", "", StringComparison.Ordinal);
    }

    public static string Base64Encode(string s)
    {
      // A null input returns the marker text "!NULL!" instead of throwing; Base64Decode uses the
      // same marker.
      if (s == null)
        return "!NULL!";
      var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(s);
      return System.Convert.ToBase64String(plainTextBytes);
    }

    public static string Base64Decode(string s)
    {
      if (s == null)
        return "!NULL!";
      // FromBase64String throws FormatException for text that is not valid Base64.
      var encoded = System.Convert.FromBase64String(s);
      return System.Text.Encoding.UTF8.GetString(encoded, 0, encoded.Length);
    }

    /// <summary>
    /// Stop words kept in upper case. ProcessKeywords compares each whole entry after
    /// ToUpperInvariant, so "The" and "the" are both dropped.
    /// </summary>
    public static readonly ImmutableHashSet<string> SkipKeywordsUpper = new[] { "A", "AN", "THE", "OF", "AT", "WITH", "FOR", "AND", "OR", "NOR", "BUT", "YET", "SO", "IN", "ON", "IS", "ARE", "YOU", "YOUR", "TO" }.ToImmutableHashSet();

    /// <summary>
    /// Turns free text into a keyword list and picks between two split modes. Without a comma or
    /// semicolon and with more than three space-separated pieces, the text is read as a sentence
    /// and split into single words. Otherwise it is split on commas, semicolons and slashes, and
    /// phrases are kept, quoted, split or dropped according to the flags.
    /// </summary>
    public static string[] ProcessKeywords(string keywords, bool addquotes, bool allowmultiword, bool removeduplicates, bool splitmultiword, bool ignoreinvalidchars = false)
    {
      // result keeps the original casing. uniqueKeywords holds the upper-case form of what was
      // already added and is only read when removeduplicates is set.
      List<string> result = new List<string>();
      Dictionary<string, bool> uniqueKeywords = new Dictionary<string, bool>();
      // Only "\n" is turned into a space; a "\r" is later removed by the character filter unless
      // ignoreinvalidchars is set.
      keywords = keywords.Replace("\n", " ", StringComparison.Ordinal);
      // Keeps ASCII letters, digits, space and . : , ; / - only, so "café" becomes "caf".
      if (!ignoreinvalidchars)
        keywords = Regex.Replace(keywords, @"[^a-zA-Z0-9 .:,;/-]", "");
      string[] kws;
      // Split(' ') counts empty pieces too, so double spaces raise the count. "red car on road"
      // has 4 pieces and goes to sentence mode, giving red, car, road ("on" is a stop word). "red
      // car" has 2 pieces and stays one phrase in comma mode.
      if (keywords.IndexOf(',', StringComparison.Ordinal) == -1 &&
        keywords.IndexOf(';', StringComparison.Ordinal) == -1 &&
        keywords.Split(' ').Length > 3)
      {
        allowmultiword = false;
        // In sentence mode no piece contains a space, so the phrase branch below is never entered.
        kws = keywords.Replace('/', ' ').Split(' ');
      }
      else
        kws = keywords.Replace(';', ',').Replace('/', ',').Split(',');
      foreach (var k in kws)
      {
        // Empty pieces come from adjacent or trailing separators.
        var k2 = k.Trim();
        if (k2.Length == 0)
          continue;
        var ku = k2.ToUpperInvariant();
        // Stop words are removed only as whole entries; a stop word inside a phrase survives this
        // check.
        if (SkipKeywordsUpper.Contains(ku))
          continue;
        // The duplicate check runs on the whole entry, before any splitting of a phrase.
        if (removeduplicates && uniqueKeywords.ContainsKey(ku))
          continue;
        // An entry containing a space is a phrase: it is split into words, dropped, or kept, in
        // that order of preference.
        if (k2.IndexOf(' ', StringComparison.Ordinal) != -1)
        {
          if (splitmultiword)
          {
            // Split words skip the stop-word filter, and only their own upper-case forms are
            // recorded. "the red car" yields the, red and car, while the phrase itself is never
            // recorded.
            var subkws = k2.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i1 = 0, l1 = subkws.Length; i1 < l1; i1++)
            {
              var subk = subkws[i1].ToUpperInvariant();
              if (removeduplicates && uniqueKeywords.ContainsKey(subk))
                continue;
              result.Add(subkws[i1]);
              uniqueKeywords[subk] = true;
            }
            continue;
          }

          // Without splitting and with multiword disabled, the whole phrase is discarded.
          if (allowmultiword == false)
            continue;
        }
        // Only phrases get quotes: red car becomes "red car", while single words are added as they
        // are.
        if (addquotes && k2.IndexOf(' ', StringComparison.Ordinal) != -1)
          result.Add("\"" + k2 + "\"");
        else
          result.Add(k2);
        // Recorded after adding, so a later entry equal to this one, ignoring case, is skipped
        // when removeduplicates is set.
        uniqueKeywords[ku] = true;
      }
      return result.ToArray();
    }

    /// <summary>
    /// Defaults: duplicates removed, phrases not split, characters outside the allowed set filtered
    /// out.
    /// </summary>
    public static string[] ProcessKeywords(string keywords, bool addquotes, bool allowmultiword)
    {
      return ProcessKeywords(keywords, addquotes, allowmultiword, true, false, false);
    }

    /// <summary>
    /// Each pass turns every pair of spaces into one, so a run of 5 spaces goes 5→3→2→1. The loop
    /// stops when a pass changes nothing. An empty input never enters the loop and is returned
    /// unchanged.
    /// </summary>
    public static string CutExtraSpaces(string s)
    {
      string rs = "", ts = s;
      while (rs != ts)
      {
        rs = ts;
        ts = rs.Replace("  ", " ", StringComparison.Ordinal);
      }
      return ts;
    }

    /// <summary>
    /// Keeps the first max keywords. When no cut is needed, the same array instance is returned,
    /// not a copy.
    /// </summary>
    public static string[] CutRedunantKeywords(string[] keywords, int max)
    {
      if (keywords.Length <= max)
        return keywords;
      var newkws = new string[max];
      Array.Copy(keywords, newkws, max);
      return newkws;
    }

    /// <summary>
    /// Shortens text to at most maxwords words and at most maxchars UTF-8 bytes, cutting after a
    /// whole word where possible. If not even one word fits, it falls back to a plain cut at
    /// maxchars characters.
    /// </summary>
    public static string CutRedunantWords(string value, int maxwords, int maxchars)
    {
      // The original text is kept for the fallback when the word-based cut leaves nothing.
      var ovalue = value;
      value = Regex.Replace(value, @" +", " ");
      // "- " and " -" become "a " and " a" only for matching, so a dash standing between spaces
      // counts as a word. The length is unchanged, so capture offsets line up with value. Group 3
      // collects every \w+ run. For "red car - fast" it holds red(0), car(4), a(8) and fast(10).
      Match m = Regex.Match(value.Replace("- ", "a ", StringComparison.Ordinal).Replace(" -", " a", StringComparison.Ordinal), @"^\W*(((\w+)\W*)*)$");
      // The empty check comes after the collapse because " " collapses but does not become empty;
      // only a truly empty input returns here.
      if (value.Length == 0)
        return "";
      DTrace.Log("Submit", "CutRedunantWords(" + value + ", " + maxwords.ToString(CultureInfo.InvariantCulture) + ", " + maxchars.ToString(CultureInfo.InvariantCulture) + ")");
      // cnt is the number of candidate words, capped at maxwords.
      int cnt = m.Groups[3].Captures.Count, i;
      if (cnt > maxwords)
        cnt = maxwords;
      // Each candidate is tested by the UTF-8 byte length of the prefix ending with it, so the
      // loop stops at the first word that would exceed maxchars. With maxchars 8, "red car fast"
      // measures 3, 7, then 12, so i stops at 2 and two words are kept.
      for (i = 0; i < cnt; i++)
        if (Encoding.UTF8.GetByteCount(value.Substring(0, m.Groups[3].Captures[i].Length + m.Groups[3].Captures[i].Index)) > maxchars)
          break;
      if (i < cnt) // even small number of words (one, e.g) may have too many characters
        cnt = i;

      // Reached when no word fits, when maxwords is 0, or when the text has no \w characters. The
      // cut here counts characters, not bytes.
      if (cnt == 0)
        return value.Length <= maxchars ? value : value.Substring(0, maxchars);
      // idx is the end of the last kept word, so trailing punctuation after it is dropped.
      int idx = m.Groups[3].Captures[cnt - 1].Index + m.Groups[3].Captures[cnt - 1].Length;

      value = value[..idx].Trim();
      if (value.Length == 0)
        value = ovalue.Length > maxchars ? ovalue.Substring(0, maxchars) : ovalue;
      // A final character cap, applied in case the result is still longer than maxchars.
      if (value.Length > maxchars)
        value = value.Substring(0, maxchars);
      return value;
    }

    /// <summary>
    /// The allowed set is upper-case letters, digits, underscore and dot plus extracharacters.
    /// Letters in extracharacters must be upper case, because the name is upper-cased before the
    /// test.
    /// </summary>
    public static bool IsFilenameSafe(string filename, string extracharacters)
    {
      return IsFilenameSafeExact(filename, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_." + extracharacters);
    }

    public static bool IsFilenameSafeExact(string filename, string characters)
    {
      // Trim removes allowed characters from both ends. The result is empty only when every
      // character is allowed; otherwise it keeps the span from the first to the last disallowed
      // character, e.g. "AB C.jpg" leaves " ".
      var s = filename.ToUpperInvariant().Trim(characters.ToCharArray());
      if (s.Length != 0)
        DTrace.Log("Filename", "Filename is not safe (" + filename + "): '" + s + "'");
      return s.Length == 0;
    }

    /// <summary>
    /// Maps each character to its position; a repeated character keeps its last position.
    /// </summary>
    public static Dictionary<char, int> BuildDecodeTable(char[] charset)
    {
      var idx = new Dictionary<char, int>();
      for (var i = 0; i < charset.Length; i++)
        idx[charset[i]] = i;
      return idx;
    }

    /// <summary>
    /// Hex with the letters a–p standing for the values 0–15, high nibble first. The byte 0x3F
    /// becomes "dp": 3 maps to d and 15 maps to p.
    /// </summary>
    public static string Base16Encode(byte[] src)
    {
      var charset = "abcdefghijklmnop".ToCharArray();
      int l = src.Length, i;
      var result = new List<char>();
      for (i = 0; i < l; i++)
      {
        var b = src[i];
        result.Add(charset[b >> 4]);
        result.Add(charset[b & 0x0F]);
      }
      return new string(result.ToArray());
    }

    /// <summary>
    /// Inverse of Base16Encode. It returns null and sets errmsg when the length is odd or a
    /// character is outside a–p; upper case is rejected.
    /// </summary>
    public static byte[] Base16Decode(string data, ref string errmsg)
    {
      var charset = "abcdefghijklmnop".ToCharArray();
      int l, i;
      var result = new List<byte>();
      var chidx = BuildDecodeTable(charset);
      l = data.Length;
      if (l % 2 != 0)
      {
        errmsg = "Unable to decode data block " + data + ": length is not even.";
        return null;
      }
      // Steps two characters per pass, one output byte each.
      for (i = 0; i < l; i++, i++)
      {
        if (!chidx.ContainsKey(data[i]))
        {
          errmsg = "Unable to decode data block " + data + ": character "+i.ToString(CultureInfo.InvariantCulture)+" is not in the decode table.";
          return null;
        }
        if (!chidx.ContainsKey(data[i+1]))
        {
          errmsg = "Unable to decode data block " + data + ": character "+(i+1).ToString(CultureInfo.InvariantCulture)+" is not in the decode table.";
          return null;
        }
        // "dp" decodes as (3 << 4) + 15 = 63, which is 0x3F.
        var b = chidx[data[i]] << 4;
        b += chidx[data[i + 1]];
        result.Add((byte)b);
      }
      return result.ToArray();
    }

    /// <summary>
    /// Rebuilds text split across keywords of the form "zzzfn", then an order letter, then a
    /// payload. The payloads are joined in letter order and decoded with the same a–p hex as
    /// Base16Decode. For "zzzfnbge" and "zzzfnadp", part a is "dp" and part b is "ge", so "dpge"
    /// decodes to the characters 0x3F and 0x64, i.e. "?d".
    /// </summary>
    public static string DecodeEncodedFilenameFromKeywords(string[] keywords, ref string errmsg)
    {
      var fnparts = new Dictionary<int, string>();
      var result = new StringBuilder();
      int l = keywords.Length, i;
      for (i = 0; i < l; i++)
      {
        // A length above 6 requires at least one payload character after the order letter.
        if (keywords[i].StartsWith("zzzfn", StringComparison.Ordinal) && keywords[i].Length > 6)
        {
          var fni = keywords[i][5] - 'a';
          if (fni >= 0 && fni < 26)
            fnparts[fni] = keywords[i].Substring(6);
        }
      }
      // Joins parts from index 0 and stops at the first missing index, so any part after a gap is
      // ignored.
      for (i = 0; fnparts.ContainsKey(i); i++)
        result.Append(fnparts[i]);
      // i stays 0 only when there is no part "a", even if later letters exist.
      if (i == 0)
      {
        errmsg = "Unable to find any encoded keyword in the list: " + String.Join(", ", keywords);
        return null;
      }
      // decode the keyword string:
      var fnstr = result.ToString();
      // Each output character needs two letters, so an odd combined length cannot be decoded.
      if ((fnstr.Length & 1) != 0)
      {
        errmsg = "Incorrect length of combined encoded keywords: " + fnstr;
        return null;
      }
      result = new StringBuilder();
      l = fnstr.Length;
      for (i = 0; i < l; i += 2)
      {
        var b1 = fnstr[i] - 'a';
        var b2 = fnstr[i + 1] - 'a';
        if (b1 < 0 || b1 >= 16 || b2 < 0 || b2 >= 16)
        {
          errmsg = "Incorrect characters pair at offset #" + i.ToString(CultureInfo.InvariantCulture) + " in combined encoded keywords (" + fnstr + ") : " + b1.ToString(CultureInfo.InvariantCulture) + " " + b2.ToString(CultureInfo.InvariantCulture);
          return null;
        }
        // Each pair gives one character with a code from 0 to 255, taken directly rather than
        // decoded as UTF-8. A multi-byte UTF-8 name therefore comes out as one character per byte.
        result.Append((char)((b1 << 4) + b2));
      }
      return result.ToString();
    }

    /// <summary>
    /// Form-style escaping: Uri.EscapeDataString, with %20 turned into '+', the apostrophe escaped
    /// as %27 and the tilde as %7E. name is only used for the log line. A null s is logged when
    /// name is given, and the s.Length read that follows then throws NullReferenceException.
    /// </summary>
    public static string URLEncode(string s, string? name = null)
    {
      if (s == null && name != null)
        DTrace.Log("Submit", "URLEncode is called with a null parameter. Name = " + name);
      int l = s.Length, i, n;
      // there is a limit for the length of url-encodable strings:
      if (l > 65000)
      {
        // Each slice is escaped on its own. Escaping works per character and surrogate pairs stay
        // within one slice, so the joined output equals escaping the whole string.
        var result = new StringBuilder();
        for (i = 0; i < l; i += n)
        {
          // A slice never ends between the two halves of a surrogate pair.
          n = i + 65000 < l && char.IsHighSurrogate(s[i + 64999]) ? 64999 : 65000;
          // The last slice runs to the end of the string. For example, with 70000 characters and a
          // high surrogate at index 64999, the slices are 0–64998 and 64999 to the end.
          result.Append(Uri.EscapeDataString(i + n < l ? s.Substring(i, n) : s[i..]).Replace("%20", "+",StringComparison.Ordinal).Replace("\'", "%27", StringComparison.Ordinal).Replace("~","%7E", StringComparison.Ordinal));
        }
        return result.ToString();
      }
      return Uri.EscapeDataString(s).Replace("%20", "+", StringComparison.Ordinal).Replace("\'", "%27", StringComparison.Ordinal).Replace("~", "%7E", StringComparison.Ordinal);
    }

    /// <summary>
    /// Undoes URLEncode. '+' is rewritten to %20 before unescaping, so a literal plus always
    /// becomes a space, while %2B still decodes to '+'.
    /// </summary>
    public static string URLDecode(string s)
    {
      return Uri.UnescapeDataString(s.Replace("%27", "\'", StringComparison.Ordinal).Replace("%7E", "~", StringComparison.Ordinal).Replace("+", "%20", StringComparison.Ordinal));
    }

    /// <summary>
    /// Scans buffer from from for the first position where any non-ignored fragment starts and
    /// reports which one through fidx. At one position the lowest array index wins. fbytes and
    /// fbytes2 hold each fragment's first two bytes as a cheap filter before the slice is decoded
    /// with enc and compared. With no match it returns from + 1 and sets fidx to -1.
    /// </summary>
    public static int GetNextFragmentPosition(byte[] buffer, string[] frags, byte[] fbytes, byte[] fbytes2, bool[] ignore, Encoding enc, int from, ref int fidx)
    {
      var i = 0;
      var p = from;
      var l = buffer.Length;
      var scnt = frags.Length;
      try
      {
        // The scan stops before the last two bytes, so a fragment starting there is never found.
        for (p = from; p < l - 2; p++)
        {
          for (i = 0; i < scnt; i++)
            if (!ignore[i])
            {
              // A fragment whose first byte is 0 stands for an end of line and matches any CR or
              // LF byte.
              if (fbytes[i] == 0) // special case: end of line
              {
                if (buffer[p] == 0x0D || buffer[p] == 0x0A)
                  break;
              }
              else
              {
                // The length test guards the decode. Comparing frags[i].Length bytes with the
                // string assumes one byte per character, which holds for the latin1 encoding used
                // by ReplaceBinaryFragmentsInStream.
                if (buffer[p] == fbytes[i] && buffer[p+1] == fbytes2[i] && frags[i].Length + p <= l && enc.GetString(buffer, p, frags[i].Length) == frags[i])
                  break;
              }
            }
          // i below scnt means the inner loop broke on a match at p.
          if (i != scnt) // found a fragment
            break;
        }
      }
      catch (IndexOutOfRangeException)
      {
        // Logs every array length and the loop state for diagnosis, then rethrows the same
        // exception.
        DTrace.Log("EPS", "Got IndexOutOfRange exception in GetNextFragmentPosition(" + buffer.Length.ToString(CultureInfo.InvariantCulture) + " bytes, " + frags.Length.ToString(CultureInfo.InvariantCulture) + " chars, " + fbytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes, " + fbytes2.Length.ToString(CultureInfo.InvariantCulture) + " bytes, " + ignore.Length.ToString(CultureInfo.InvariantCulture) + " bools, enc, " + from.ToString(CultureInfo.InvariantCulture) + "); i = " + i.ToString(CultureInfo.InvariantCulture) + ", p = " + p.ToString(CultureInfo.InvariantCulture) + ", len = " + l.ToString(CultureInfo.InvariantCulture) + ", scnt = " + scnt.ToString(CultureInfo.InvariantCulture));
        throw;
      }
      // p below l - 2 means the outer loop ended by break, i.e. on a match.
      if (p < l - 2)
      {
        fidx = i;
        return p;
      }

      fidx = -1;
      return from + 1;
    }

    /// <summary>
    /// Reads the whole stream into memory and finds pairs where begin i is followed by end i within
    /// maxdist bytes. It writes everything to dst with the bytes between each pair replaced by
    /// middle[i]. The begin and end text themselves are kept. Each begin and end must have at least
    /// two characters.
    /// </summary>
    public static void ReplaceBinaryFragmentsInStream(Stream src, Stream dst, string[] begins, string[] ends, bool[] allowdup, string[] middle, int maxdist)
    {
      int i, p1 = 0, p = 0, p2;
      // The whole source is buffered, and its length is cast to int.
      var length = (int)src.Length;
      var substrscnt = begins.Length;
      var buffer = new byte[length];
      // Latin-1 maps each byte to one character, so string positions equal byte offsets.
      var encoding = Encoding.GetEncoding("latin1");
      var frag_starts = new byte[substrscnt];
      var frag_startl = new byte[substrscnt];
      var frag_ends = new byte[substrscnt];
      var frag_endl = new byte[substrscnt];
      var excl = new bool[substrscnt];
      var middlebytes = new byte[substrscnt][];

      var startpositions = new List<int>();
      var endpositions = new List<int>();
      var idxpositions = new List<int>();
      for (i = 0; i < substrscnt; i++)
      {
        // Casting a char to byte keeps its low 8 bits, matching the latin1 bytes for characters up
        // to U+00FF.
        frag_starts[i] = (byte)begins[i][0];
        frag_startl[i] = (byte)begins[i][1];
        frag_ends[i] = (byte)ends[i][0];
        frag_endl[i] = (byte)ends[i][1];
        // Replacements are written as UTF-8, so a non-ASCII title takes more bytes than its
        // characters.
        middlebytes[i] = Encoding.UTF8.GetBytes(middle[i]);
        // excl is shared by the begin and end searches, so disabling a pair hides both its begin
        // and its end.
        excl[i] = false;
      }
      src.Read(buffer, 0, length);
      // Inputs shorter than two bytes skip scanning; the final write below copies them unchanged.
      if (length >= 2)
      {
        for (;;)
        {
          // i gets the index of the begin found, or -1 when none is left, which ends the scan.
          p = GetNextFragmentPosition(buffer, begins, frag_starts, frag_startl, excl, encoding, p, ref i);
          if (i == -1)
            break;
          // Skipping past the begin text makes the replaced region start right after it, so the
          // begin itself is kept.
          p += begins[i].Length;
          // p1 gets whichever end fragment comes first, of any index. ".eps)" is listed before
          // ".eps", so at the same spot the form with the parenthesis wins.
          p2 = GetNextFragmentPosition(buffer, ends, frag_ends, frag_endl, excl, encoding, p, ref p1);
          // Accepted only when the end found belongs to the same pair and lies less than maxdist
          // bytes away. For "%%Title: (photo.eps)", p lands after "(" and p2 at ".eps)", so
          // "photo" is the region. If rejected, scanning resumes right after the begin.
          if (p1 == i && p2 - p < maxdist)
          {
            startpositions.Add(p);
            endpositions.Add(p2);
            idxpositions.Add(i);
            // Scanning resumes after the end text, so the regions never overlap and stay in
            // increasing order.
            p = p2 + ends[p1].Length;
            // A pair with allowdup false is replaced at its first accepted occurrence only.
            if (!allowdup[i])
              excl[i] = true;
          }
        }
        // Second pass: copies the bytes between regions and writes the replacement in place of
        // each region.
        for (p = i = 0; i < startpositions.Count; i++)
        {
          if (startpositions[i]!=p)
            dst.Write(buffer, p, startpositions[i] - p);
          dst.Write(middlebytes[idxpositions[i]], 0, middlebytes[idxpositions[i]].Length);
          p = endpositions[i];
        }
      }
      // Copies the tail after the last region, or the whole buffer when nothing was replaced.
      dst.Write(buffer, p, buffer.Length - p);
    }

    /// <summary>
    /// Rewrites the title in an EPS stream in three places: the DSC %%Title comment with and
    /// without parentheses, and the default-language XMP rdf:li entry.
    /// </summary>
    public static void ChangeEPSTitle(Stream src, Stream dst, string title)
    {
      var frag_begins = new[] { "%%Title: (", "%%Title: ", "<rdf:li xml:lang=\"x-default\">"};
      var frag_ends = new[] { ".eps)", ".eps", "</rdf:li>" };
      // Parentheses are escaped with a backslash for the PostScript string form; the other two
      // forms take the title as it is.
      var frag_middle = new[] { title.Replace("(","\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal), title, title };
      // Both %%Title forms are replaced wherever they occur; the XMP entry is replaced at its
      // first occurrence only.
      var frag_todupl = new[] { true, true, false };
      ReplaceBinaryFragmentsInStream(src, dst, frag_begins, frag_ends, frag_todupl, frag_middle, 100);
      // The flush and rewind let the caller read dst from the start, so dst must be seekable.
      dst.Flush();
      dst.Seek(0, SeekOrigin.Begin);
    }

    // Parse a substring from "s" in the position "from", where "from" starts with begin and ends with end
    public static string? ParseSubstring(string s, string begin, string end, ref int from)
    {
      // Returns the text between the first begin at or after from and the next end. Example: s =
      // "a[x]b[y]" with "[" and "]" from 0 gives "x" and sets from to 4, and the next call gives
      // "y". On failure, from is left unchanged.
      var p1 = s.IndexOf(begin, from, StringComparison.Ordinal);
      if (p1 == -1)
        return null;
      p1 += begin.Length;
      var p2 = s.IndexOf(end, p1, StringComparison.Ordinal);
      if (p2 == -1)
        return null;
      // from moves one past the first character of end, not past the whole end text.
      from = p2 + 1;
      return s[p1..p2];
    }

    /// <summary>
    /// Returns everything after the first begin, or null when begin is absent.
    /// </summary>
    public static string? ParseSubstring(string s, string begin)
    {
      return ParseSubstring(s, begin, 0);
    }

    public static string? ParseSubstring(string s, string begin, int from)
    {
      var p1 = s.IndexOf(begin, from, StringComparison.Ordinal);
      if (p1 < 0)
        return null;
      p1 += begin.Length;
      return s.Substring(p1, s.Length-p1);
    }

    /// <summary>
    /// Uses the last begin in s and the first end after it.
    /// </summary>
    public static string? ParseLastSubstring(string s, string begin, string end)
    {
      var n = s.LastIndexOf(begin, StringComparison.Ordinal);
      if (n==-1)
        return null;
      int p1 = n + begin.Length, p2 = s.IndexOf(end, p1, StringComparison.Ordinal);
      if (p2 == -1)
        return null;
      return s[p1..p2];
    }

    /// <summary>
    /// Like the overload above, but the search for begin runs backward from from.
    /// </summary>
    public static string? ParseLastSubstring(string s, string begin, string end, int from)
    {
      var n = s.LastIndexOf(begin, from, StringComparison.Ordinal);
      if (n==-1)
        return null;
      int p1 = n + begin.Length, p2 = s.IndexOf(end, p1, StringComparison.Ordinal);
      if (p2 == -1)
        return null;
      return s[p1..p2];
    }

    /// <summary>
    /// Parses the definitions in sequence, each starting where the previous match left from. After
    /// the first failure every later slot is null without being tried. The array always has
    /// defs.Length entries.
    /// </summary>
    public static string?[] ParseSubstrings(string s, SubstringDefinition[] defs, ref int from)
    {
      var retval = new List<string?>();
      bool iserr = false;
      for (int i = defs.Length, j = 0; j < i; j++)
      {
        if (iserr)
          retval.Add(null);
        else
        {
          var ss = ParseSubstring(s, defs[j].Begin, defs[j].End, ref from);
          iserr = ss == null;
          retval.Add(ss);
        }
      }
      return retval.ToArray();
    }

    /// <summary>
    /// Each definition is passed separately to FunctionalHelpers.ParseSubstring with the whole
    /// string s and no shared position.
    /// </summary>
    public static string?[] ParseSubstrings(string s, SubstringDefinition[] defs)
    {
      return defs.Select<SubstringDefinition, string?>(def => FunctionalHelpers.ParseSubstring(s, def.Begin, def.End)).ToArray();
    }

    /// <summary>
    /// Makes a new SHA1 provider per call, so it needs no lock. The result is uppercase hex; a null
    /// text makes enc.GetBytes throw ArgumentNullException.
    /// </summary>
    public static string CalculateSHA1(string? text, Encoding enc)
    {
      byte[] buffer = enc.GetBytes(text);
      using (SHA1CryptoServiceProvider cryptoTransformSHA1 =
        new SHA1CryptoServiceProvider())
        return BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared by the random helpers below; InitRandomUTMCookies locks it while drawing.
    /// </summary>
    static readonly System.Random random = new System.Random();
    /// <summary>
    /// Shared hash instances. Each use is wrapped in a lock on the instance because HashAlgorithm
    /// is stateful.
    /// </summary>
    static readonly MD5 md5 = MD5.Create();
    static readonly SHA1 sha1 = new SHA1CryptoServiceProvider();
    static readonly SHA256 sha256 = SHA256.Create();

    /// <summary>
    /// Upper-case letters only: floor(26 * r + 65) lies in 65..90, which is 'A'..'Z'.
    /// </summary>
    public static string RandomString(int size)
    {
      StringBuilder builder = new StringBuilder();
      for (int i = 0; i < size; i++)
        builder.Append(Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65))));
      return builder.ToString();
    }

    /// <summary>
    /// Minutes of UTC minus local time, rounded to the nearest 15. UTC+3 gives -180, and zones west
    /// of UTC give positive values. The rounding also absorbs the tiny gap between the two clock
    /// reads.
    /// </summary>
    public static int GetTimezoneOffset()
    {
      return (int)Math.Round((DateTime.UtcNow - DateTime.Now).TotalMinutes / 15) * 15;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch. ToUniversalTime treats an Unspecified t as local time,
    /// and only the Ticks of the epoch value are used.
    /// </summary>
    public static long GetJavaScriptTime(DateTime t)
    {
      DateTime jan1st1970 = new DateTime(1970, 1, 1);
      TimeSpan javaSpan = new TimeSpan(t.ToUniversalTime().Ticks - jan1st1970.Ticks);
      return (long)javaSpan.TotalMilliseconds;
    }

    /// <summary>
    /// Reads milliseconds since the epoch and returns local time.
    /// </summary>
    public static DateTime FromJavaScriptTime(long t)
    {
      DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return jan1st1970.AddMilliseconds(t).ToLocalTime();
    }

    /// <summary>
    /// Reads seconds since the epoch and returns local time.
    /// </summary>
    public static DateTime FromUnixTime(long t)
    {
      DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return jan1st1970.AddSeconds(t).ToLocalTime();
    }

    /// <summary>
    /// Whole seconds since the epoch; the cast truncates any fraction toward zero.
    /// </summary>
    public static int ToUnixTime(DateTime t)
    {
      DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return (int)t.ToUniversalTime().Subtract(jan1st1970).TotalSeconds;
    }

    /// <summary>
    /// Keeps t's calendar date as given and labels midnight UTC without converting. A local time
    /// just after midnight therefore stays on its local date.
    /// </summary>
    public static DateTime GetBeginningOfDayUTC(DateTime t)
    {
      return new DateTime(t.Year,t.Month,t.Day,0,0,0,DateTimeKind.Utc);
    }

    /// <summary>
    /// max is exclusive, as in Random.Next.
    /// </summary>
    public static int GetRandomValue(int min, int max)
    {
      return random.Next(min,max);
    }

    /// <summary>
    /// Digits and upper-case A–F.
    /// </summary>
    public static string GetRandomHexString(int len)
    {
      var retval = new char[len];
      for (int i = 0; i < len; i++)
      {
        var b = random.Next(16);
        if (b < 10)
          retval[i] = (char)('0' + b);
        else
          retval[i] = (char)('A' + (b - 10));
      }
      return new string(retval);
    }

    /// <summary>
    /// Each character is drawn independently from charset.
    /// </summary>
    public static string GetRandomString(int len, string charset = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz")
    {
      int i, l = charset.Length;
      var retval = new char[len];
      for (i = 0; i < len; i++)
        retval[i] = charset[random.Next(0, l)];
      return new string(retval);
    }

    /// <summary>
    /// A count of -1 means "to the end", clamped at 0. With 5 items and ofs 2, it copies 3.
    /// </summary>
    public static T[] CutArray<T>(T[] arr, int ofs, int count = -1)
    {
      if (count == -1)
        count = Math.Max(0, arr.Length - ofs);
      var result = new T[count];
      if (count > 0)
        Array.Copy(arr, ofs, result, 0, count);
      return result;
    }

    /// <summary>
    /// Drops every element equal to remove, using ordinal string equality.
    /// </summary>
    public static string[] FilterCategories(string[] cats, string remove)
    {
      var result = new List<string>();
      for (int i1 = 0, n = cats.Length; i1 < n; i1++)
        if (cats[i1] != remove)
          result.Add(cats[i1]);
      return result.ToArray();
    }

    /// <summary>
    /// Unmapped categories are kept, and categories mapped to "" are dropped. With
    /// {"A":"B","C":""}, ["A","C","D"] becomes ["B","D"].
    /// </summary>
    public static string[] MapCategories(string[] cats, Dictionary<string,string> map)
    {
      var result = new List<string>();
      for (int i1 = 0, n = cats.Length; i1 < n; i1++)
        if (!map.ContainsKey(cats[i1]))
          result.Add(cats[i1]);
        else if (map[cats[i1]].Length != 0)
          result.Add(map[cats[i1]]);
      return result.ToArray();
    }

    /// <summary>
    /// Maps each value to its position; for duplicate values the last position wins.
    /// </summary>
    public static Dictionary<T,int> BuildIndex<T>(T[] arr)
    {
      var idx = new Dictionary<T,int>();
      for (int i = 0, l = arr.Length; i < l; i++)
        idx[arr[i]] = i;
      return idx;
    }

    /// <summary>
    /// Reads the decompressed data in 64 KiB blocks until Read returns 0.
    /// </summary>
    public static byte[] GzipDecompress(byte[] gzip)
    {
      using (var stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
      {
        var buffer = new byte[65536];
        using (var memory = new MemoryStream())
        {
          var count = 1;
          while (count > 0)
          {
            count = stream.Read(buffer, 0, 65536);
            if (count > 0)
              memory.Write(buffer, 0, count);
          }
          return memory.ToArray();
        }
      }
    }

    /// <summary>
    /// Encoding.Latin1 turns characters above U+00FF into '?', so only characters 0–255 pass
    /// through intact. The decompressed bytes are read as UTF-8 text.
    /// </summary>
    public static string GzipDecompress(string gzip)
    {
      // Each character of the string stands for one byte of the gzip data.
      return System.Text.Encoding.UTF8.GetString(GzipDecompress(System.Text.Encoding.Latin1.GetBytes(gzip)));
    }

    /// <summary>
    /// Returns false and sets a ParseError when the token is missing or its type differs from type.
    /// No Integer-for-Float allowance is made.
    /// </summary>
    public static bool CheckJSONField(JToken token, JTokenType type, string name, string position, HTTPRequest r, string stockid, IOperationImage img, ref OperationError error)
    {
      if (token == null)
      {
        error = new OperationError(ErrorTypes.ParseError, string.Format(CultureInfo.InvariantCulture, "{0} field is not found at {1}", name, position), r, stockid, img, false);
        return false;
      }
      if (token.Type != type)
      {
        error = new OperationError(ErrorTypes.ParseError, string.Format(CultureInfo.InvariantCulture, "{0} field has wrong type at {1}", name, position), r, stockid, img, false);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Wraps each item in a JValue, in order.
    /// </summary>
    public static JArray ConvertArrayToJArray<T>(IEnumerable<T> arr)
    {
      return new JArray(from item in arr
                        select new JValue(item));
    }

    /// <summary>
    /// All or nothing: one non-string element makes the result null.
    /// </summary>
    public static string[]? ConvertJArrayToStringArray(JArray arr)
    {
      var ls = new List<string>();
      for (int i1 = 0, l1 = arr.Count; i1 < l1; i1++)
        if (arr[i1].Type != JTokenType.String)
          return null;
        else
          ls.Add(arr[i1].Value<string>());
      return ls.ToArray();
    }

    /// <summary>
    /// Only Integer tokens are accepted; a float element makes the result null.
    /// </summary>
    public static long[]? ConvertJArrayToLongArray(JArray arr)
    {
      var ls = new List<long>();
      for (int i1 = 0, l1 = arr.Count; i1 < l1; i1++)
        if (arr[i1].Type != JTokenType.Integer)
          return null;
        else
          ls.Add(arr[i1].Value<long>());
      return ls.ToArray();
    }

    /// <summary>
    /// Builds a JObject with one property per dictionary key, each holding the value as a JValue.
    /// </summary>
    public static JObject ConvertDictionaryToJArray<T>(Dictionary<string, T> idx)
    {
      var result = new JObject();
      foreach (var kvp in idx)
        result[kvp.Key] = new JValue(kvp.Value);
      return result;
    }

    /// <summary>
    /// Looks for markers of intercepting proxies, routers, captive portals and blocking pages.
    /// Header markers are checked first, then body markers, and the label of the first hit is
    /// returned; null means none matched. The order of the checks decides the label when several
    /// markers are present.
    /// </summary>
    public static string? CheckForBadProxy(string? header, string? response)
    {
      // Start position for the ParseSubstring call below; it is only used once.
      var p_ = 0;
      if (header != null)
      {
        if (header.IndexOf("uproxy-", StringComparison.Ordinal) != -1)
          return "uproxy";
        if (header.IndexOf("html/russia/connect_prot", StringComparison.Ordinal) != -1)
          return "wifi-router-gateway";
        if (header.IndexOf("Server: wanduck", StringComparison.Ordinal) != -1)
          return "wanduck";
        if (header.IndexOf("Location: http://data.smartfren.com/", StringComparison.Ordinal) != -1)
          return "smartfren";
        if (header.IndexOf("Location: http://82.207.79.129:88", StringComparison.Ordinal) != -1)
          return "Ukrtelekom not active";
        if (header.IndexOf("Location: http://hlife.truecorp.co.th", StringComparison.Ordinal) != -1)
          return "hlife.truecorp";
        if (header.IndexOf("/wpwarn/wpcbt_res", StringComparison.Ordinal) != -1 || header.IndexOf("/wpwarn/hard", StringComparison.Ordinal) != -1)
          return "3BB not paid";
        if (header.IndexOf("Location: http://retrk.ru", StringComparison.Ordinal) != -1)
          return "retrk";
        if (header.IndexOf("Location: http://internet.tri.co.id/", StringComparison.Ordinal) != -1)
          return "internet.tri.co.id";
        if (header.IndexOf("Location: http://redir.ksu42.ru", StringComparison.Ordinal) != -1)
          return "KuzbassSvyazUgol not paid";
        if (header.IndexOf("Location: http://frontend.citydom.ru/", StringComparison.Ordinal) != -1)
          return "CityDom not paid";
        if (header.IndexOf("Location: http://10.200.247.2", StringComparison.Ordinal) != -1)
          return "Internet not paid";
        if (header.IndexOf("Location: http://portal3.balticom.lv/notice/debt", StringComparison.Ordinal) != -1)
          return "Balticom not paid";
        if (header.IndexOf(".volia.com/sleep.html", StringComparison.Ordinal) != -1)
          return "Volia not paid";
        if (header.IndexOf("Location: http://sowkip.org", StringComparison.Ordinal) != -1)
          return "ubar (probably a virus)";
        if (header.IndexOf("eawywsyzjt", StringComparison.Ordinal) != -1)
          return "eawywsyzjt (probably a virus)";
        if (header.IndexOf("http://block.vash-net.ru/", StringComparison.Ordinal) != -1)
          return "vash-net";
        if (header.IndexOf("Location: http://dolgi.nova.cn.ua", StringComparison.Ordinal) != -1)
          return "nova";
      }

      if (response != null)
      {
        if (response.IndexOf("block.vash-net.ru", StringComparison.Ordinal) != -1)
          return "block.vash-net.ru";
        if (response.IndexOf("webadmin/deny/", StringComparison.Ordinal) != -1)
          return "Airtel Filtering System";
        if (response.IndexOf("Astrill Error", StringComparison.Ordinal) != -1)
          return "Astrill";
        if (response.IndexOf("Privoxy", StringComparison.Ordinal) != -1)
          return "Privoxy";
        if (response.IndexOf("D-LINK CORPORATION, INC", StringComparison.Ordinal) != -1)
          return "D-Link Router";
        if (response.IndexOf("URL=http://62.112.112.115", StringComparison.Ordinal) != -1)
          return "MGTS";
        if (response.IndexOf("https://dobrofiles.ru/win_new.php", StringComparison.Ordinal) != -1)
          return "dobrofiles";
        if (response.IndexOf("\"StarInet\"", StringComparison.Ordinal) != -1)
          return "StarInet";
        if (response.IndexOf("D-Link Corporation Inc.", StringComparison.Ordinal) != -1)
          return "D-Link Router: No Internet";
        if (response.IndexOf("//block.inetvl.ru/", StringComparison.Ordinal) != -1)
          return "Alliance Telecom";
        if (response.IndexOf("/autoIndex.asp')", StringComparison.Ordinal) != -1)
          return "Local router or modem";
        if (response.IndexOf("URL=http://82.209.230.24/", StringComparison.Ordinal) != -1)
          return "Beltelekom";
        if (response.IndexOf("http://nfemo.com/", StringComparison.Ordinal) != -1)
          return "nfemo.com";
        // The text between the refresh-tag prefix and the closing quote-bracket is appended to the
        // label.
        var t1 = ParseSubstring(response, "<meta http-equiv=\"Refresh\" content=\"1; URL=http://10.200.", "\">", ref p_);
        if (t1 != null)
          return "Redirection to 10.200." + t1;
      }
      return null;
    }

    /// <summary>
    /// Function to remove accents on letters
    /// </summary>
    /// <param name="text">source text</param>
    /// <returns>text without accents</returns>
    public static string RemoveDiacritics(string text)
    {
      // FormD splits an accented letter into its base and combining marks, e.g. "é" into "e" +
      // U+0301. Dropping NonSpacingMark leaves "e", and FormC recomposes the rest.
      string normalizedString = text.Normalize(NormalizationForm.FormD);
      StringBuilder stringBuilder = new StringBuilder();

      foreach (char c in normalizedString)
      {
        if (CharUnicodeInfo.GetUnicodeCategory(c) !=
        UnicodeCategory.NonSpacingMark)
          stringBuilder.Append(c);
      }
      return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Parses a string, which was a value of a cookie header from the HTTP server, for example:
    /// "DSID=; path=/evil; domain=.reuters.com; expires=Thu, 01-Jan-70 00:00:10 GMT, aam=; path=/; \
    /// domain=reuters.com; expires=Thu, 14-Apr-16 15:14:00 GMT", we return a dictionary with cookie
    /// names as keys and values as cookie values
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static Dictionary<string, string> ParseCookieString(string? s)
    {
      // Trace for "a=1; path=/, b=2; path=/". "a=1" is taken because first is set, " path=/" is an
      // attribute and is skipped, and " b=2" follows a comma, so it is taken. The result is {a:1,
      // b:2}.
      var result = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(s))
      {
        var parts = s.Split(';');
        var first = true;
        for (int i = 0, l = parts.Length; i < l; i++)
        {
          // Only the first pair of each cookie is kept; the others are its attributes. A comma
          // followed by a pair starts the next cookie, while one inside an expires date does not.
          var pieces = parts[i].Split(',');
          for (int k = 0; k < pieces.Length; k++)
          {
            var j = pieces[k].IndexOf('=', StringComparison.Ordinal);
            // j >= 1 skips pieces without '=' (such as the tail of an expires date after its
            // comma) and pieces starting with '='. A later cookie with the same name overwrites an
            // earlier one.
            if (j >= 1 && (first || k > 0))
              result[pieces[k].Substring(0, j).Trim()] = pieces[k].Substring(j + 1).Trim();
            // first stays true until a piece with a name is seen, so leading text without '=' does
            // not use up the first slot.
            first = first && j < 1;
          }
        }
      }
      return result;
    }

    public static byte[]? ParseHexData(string s)
    {
      // Odd length returns null; a non-hex pair makes byte.Parse throw FormatException. "0aFF"
      // becomes {0x0A, 0xFF}.
      if (s.Length % 2 != 0)
        return null;
      int l = s.Length/2;
      var retval = new byte[l];
      for (int i = 0; i < l; i++)
        retval[i] = byte.Parse(s.Substring(i << 1, 2),System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      return retval;
    }

    /// <summary>
    /// Counts HMAC coding in byte array form
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static byte[] GetHMACSHA256Bytes(byte[] key, byte[] data)
    {
      // Returns the raw 32-byte MAC.
      using (var hmacsha256 = new HMACSHA256(key))
      {
        return hmacsha256.ComputeHash(data);
      }
    }

    /// <summary>
    /// Counts HMAC coding in hexadecimal string form
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string GetHMACSHA256(string key, string data)
    {
      // The key is hex text and the data is read as ASCII (non-ASCII becomes '?'). An odd-length
      // key makes ParseHexData return null, which the HMACSHA256 constructor rejects with
      // ArgumentNullException.
      return BitConverter.ToString(GetHMACSHA256Bytes(ParseHexData(key), System.Text.ASCIIEncoding.ASCII.GetBytes(data))).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// Counts HMAC coding in hexadecimal string form
    /// </summary>
    /// <param name="key">Base-64-encoded key</param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string GetHMACSHA256B64Key(string key, string data)
    {
      // Base64 key and UTF-8 data, result in lowercase hex.
      using (var hmacsha256 = new HMACSHA256(Convert.FromBase64String(key)))
      {
        byte[] messageBytes = System.Text.UTF8Encoding.UTF8.GetBytes(data);
        var hash = hmacsha256.ComputeHash(messageBytes);
        return BitConverter.ToString(hash).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
      }
    }

    /// <summary>
    /// Strips accented characters
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string StripAccents(string s)
    {
      var sb = new StringBuilder();
      // FormKD also applies compatibility folding, e.g. the "ﬁ" ligature becomes "fi". All three
      // mark categories are then removed, not only non-spacing ones.
      var normalizedString = s.Normalize(NormalizationForm.FormKD);
      for (int i1 = 0; i1 < normalizedString.Length; i1++)
      {
        var c = normalizedString[i1];
        var uc = CharUnicodeInfo.GetUnicodeCategory(c);
        if (uc != UnicodeCategory.SpacingCombiningMark &&
            uc != UnicodeCategory.EnclosingMark &&
            uc != UnicodeCategory.NonSpacingMark)
          sb.Append(c);
      }
      // Maps the dotless i and several Cyrillic letters that look like Latin ones onto those Latin
      // letters.
      return sb.ToString().Replace("ı", "i", StringComparison.Ordinal).Replace("с", "c", StringComparison.Ordinal).Replace("м", "m", StringComparison.Ordinal).Replace("е", "e", StringComparison.Ordinal).Replace("т", "t", StringComparison.Ordinal).Replace("о", "o", StringComparison.Ordinal).Replace("Е", "E", StringComparison.Ordinal);
    }

    /// <summary>
    /// Prepares the string for searching: ensures that there are spaces in the beginning and end of
    /// the string and replaces all other punctuation symbols with space symbols
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string PrepareWordsForSearch(string s)
    {
      // "red-car, blue" becomes " red car  blue ", so a word can be matched with a space on each
      // side.
      return ' '+Regex.Replace(s, @"[,.;\-!?()=+{}[\]/\\""'`<>]", " ")+' ';
    }

    /// <summary>
    /// Replaces all occurences of "pattern" with "replacement" in the string "s", ignoring
    /// occurences which don't have whitespaces before and after
    /// </summary>
    /// <param name="s"></param>
    /// <param name="ss"></param>
    /// <param name="pattern"></param>
    /// <param name="replacement"></param>
    /// <param name="ignorecase"></param>
    /// <param name="wholewords"></param>
    /// <param name="replacements"></param>
    /// <returns></returns>
    public static string ReplaceStringInText(string s, string ss, string pattern, string replacement, bool ignorecase, bool wholewords, ref int replacements)
    {
      // Matches are found in ss and cut out of s, so ss must have the same length and alignment as
      // s after padding. With wholewords, the pattern's first and last characters act as
      // delimiters that stay in the output. Example: s = "a cat sat", ss =
      // PrepareWordsForSearch(s), pattern " cat ", replacement "dog": s becomes " a cat sat ", the
      // pieces are " a " and " sat ", and the result is "a dog sat".
      int i = 0, p, l = 0, d = pattern.Length;
      var fragsarr = new List<string>();
      // Only ss and the pattern change case, so the text outside the matches keeps its original
      // casing.
      if (ignorecase)
      {
        pattern = pattern.ToUpperInvariant();
        ss = ss.ToUpperInvariant();
      }
      if (wholewords)
        s = ' ' + s + ' ';
      l = s.Length;
      try
      {
        while (true)
        {
          p = ss.IndexOf(pattern, i, StringComparison.Ordinal);
          if (p == -1)
          {
            // The text after the last match becomes the final fragment, or "" when the match ended
            // at the very end.
            if (l > i)
              fragsarr.Add(s[i..]);
            else
              fragsarr.Add("");
            break;
          }
          if (p > i)
          {
            // With wholewords, the match's leading delimiter is kept at the end of this fragment.
            if (wholewords)
              fragsarr.Add(s.Substring(i, p - i + 1));
            else
              fragsarr.Add(s.Substring(i, p - i));
            i = p + d;
            // Stepping back one keeps the trailing delimiter as the start of the next fragment,
            // and lets it lead the next match.
            if (wholewords)
              i--;
          }
          else
          {
            // A match right at i: with wholewords only its delimiter character is emitted;
            // otherwise an empty fragment marks the spot.
            if (wholewords)
              fragsarr.Add(s.Substring(i, 1));
            else
              fragsarr.Add("");
            i = i + d;
            if (wholewords)
              i--;
          }
        }
        // Joining n fragments inserts n - 1 replacements, which are added to the running count.
        replacements = replacements + fragsarr.Count - 1;
        s = string.Join<string>(replacement, fragsarr.ToArray());
        if (wholewords)
        {
          string s1 = s;
          // Removes the padding spaces added for wholewords.
          s = s1[1..(s1.Length-1)];
        }
      }
      catch (Exception ex)
      {
        DTrace.Log("META", "Warning! An exception happened in ReplaceStringInText("+s+ ", "+ ss+ ", "+ replacement+ ", "+ ignorecase.ToString(CultureInfo.InvariantCulture)+ ", "+ wholewords.ToString(CultureInfo.InvariantCulture)+ ") : " + ex.Message);
        throw;
      }
      return s;
    }

    /// <summary>
    /// Shuffles a generic array
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="arr"></param>
    public static void Shuffle<T>(T[] arr)
    {
      // Sorts by random keys, stores the items by position, then writes them back in reverse
      // position order; the result is still a random permutation. A new Random is made on each
      // call.
      var rnd = new Random();
      var l = arr.Length;
      var idx = new Dictionary<int, T>();
      if (l == 0)
        return;
      int pos = 0;
      // rnd.Next() is evaluated once per element as the sort key.
      foreach (var x in arr.OrderByDescending(k => rnd.Next()))
        idx[pos++] = x;
      pos = 0;
      foreach (var y in idx.Keys.OrderByDescending(k => k))
        arr[pos++] = idx[y];
    }

    /// <summary>
    /// A set built as a dictionary; each distinct value maps to true.
    /// </summary>
    public static Dictionary<T,bool> BuildArrayIndex<T>(T[] arr)
    {
      var idx = new Dictionary<T,bool>();
      for (int i = 0, l = arr.Length; i < l; i++)
        idx[arr[i]] = true;
      return idx;
    }

    /// <summary>
    /// Keys are upper case, so ProcessKeywords4KRecoded can look up upper-cased keywords directly.
    /// </summary>
    static readonly Dictionary<string, string> recoded4kmetareplacetable = new Dictionary<string, string>()
    {
      {"4K", "FullHD"}, {"UHD","FHD"}, {"ULTRA HD", "Full HD"}, {"ULTRAHD", "FullHD"}
    };

    /// <summary>
    /// Replaces a "forbidden" word in meta fields for Recoded.ai stocks
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string ProcessTitleDescription4KRecoded(string s)
    {
      // Each key is used as a case-insensitive regex that matches anywhere, not only as a whole
      // word, so "4k" inside a longer token is replaced too.
      foreach (var kvp in recoded4kmetareplacetable)
        s = Regex.Replace(s, kvp.Key, kvp.Value, RegexOptions.IgnoreCase);
      return s;
    }

    /// <summary>
    /// Replaces a "forbidden" word in meta fields for Recoded.ai stocks
    /// </summary>
    /// <param name="keywords"></param>
    public static void ProcessKeywords4KRecoded(string[] keywords)
    {
      // Edits the array in place. A keyword starting with "4K " is replaced as a whole, e.g. "4k
      // video" becomes "FullHD". An exact match of a key gets its mapped value.
      for (int i = 0, n = keywords.Length; i < n; i++)
      {
        var uk = keywords[i].ToUpperInvariant();
        if (uk.StartsWith("4K ", StringComparison.Ordinal))
          keywords[i] = recoded4kmetareplacetable["4K"];
        else if (recoded4kmetareplacetable.ContainsKey(uk))
          keywords[i] = recoded4kmetareplacetable[uk];
      }
    }

    /// <summary>
    /// Replaces a "forbidden" word in meta fields for Recoded.ai stocks
    /// </summary>
    /// <param name="keywords"></param>
    public static void ProcessKeywordTerms4KRecoded(JArray keywords)
    {
      for (int i = 0, n = keywords.Count; i < n; i++)
      {
        // uk keeps the original term, so after a "4K " replacement the exact-match test below
        // cannot fire: no key starts with "4K ".
        string uk = keywords[i]["term"].Value<string>().ToUpperInvariant();
        if (uk.StartsWith("4K ", StringComparison.Ordinal))
          keywords[i]["term"] = new JValue(recoded4kmetareplacetable["4K"]);
        if (recoded4kmetareplacetable.ContainsKey(uk))
          keywords[i]["term"] = new JValue(recoded4kmetareplacetable[uk]);
      }
    }

    /// <summary>
    /// Returns a copy without the items from index to index + count - 1. With 5 items, index 1 and
    /// count 2, items 0, 3 and 4 remain; a count of 0 gives a plain copy.
    /// </summary>
    public static T[] ArraySplice<T>(T[] arr, int index, int count)
    {
      int l = arr.Length;
      int last = index + count - 1, i;
      var lr = new List<T>();
      for (i = 0; i < l; i++)
        if (i < index || i > last)
          lr.Add(arr[i]);
      return lr.ToArray();
    }

    /// <summary>
    /// Copies arr1 then arr2 into a new array of their combined length.
    /// </summary>
    public static T[] MergeArrays<T>(T[] arr1, T[] arr2)
    {
      int l1 = arr1.Length, l2 = arr2.Length;
      var newarr = new T[l1+l2];
      Array.Copy(arr1, newarr, l1);
      Array.Copy(arr2, 0, newarr, l1, l2);
      return newarr;
    }

    /// <summary>
    /// The path is a JSONPath for SelectToken, or a dotted name path when ignorecase is set. A
    /// missing field or a type outside allowedtypes throws JsonFormatException; otherwise
    /// Value&lt;T&gt; converts the token.
    /// </summary>
    public static T QueryJObjectField<T>(JObject obj, string path, JTokenType[] allowedtypes, string location, bool ignorecase = false)
    {
      int i;
      int l = allowedtypes.Length;
      var token = ignorecase ? FindTokenIgnoreCase(obj, path) : obj.SelectToken(path);
      if (token == null)
        throw new JsonFormatException("Missing field "+path+" in " + location);
      for (i = 0; i < l; i++)
        if (allowedtypes[i] == token.Type)
          break;
      if (i == l)
        throw new JsonFormatException("Invalid type field " + path + " in " + location + " : " + token.Type.ToString());
      return token.Value<T>();
    }

    public static T QueryJObjectField<T>(JObject obj, string path, JTokenType allowedtype, string location, bool ignorecase = false)
    {
      if (obj == null)
        throw new JsonFormatException("Attempting to query field " + path + " of a null object ("+location+")");
      var token = ignorecase ? FindTokenIgnoreCase(obj, path) : obj.SelectToken(path);
      if (token == null)
        throw new JsonFormatException("Missing field " + path + " in " + location);
      // An Integer token is accepted where Float is asked for, so 5 passes a Float check; no other
      // mismatch is allowed.
      if (token.Type != allowedtype)
      {
        if (token.Type != JTokenType.Integer || allowedtype != JTokenType.Float)
          throw new JsonFormatException("Invalid type field " + path + " in " + location + " : " + token.Type.ToString());
      }
      return token.Value<T>();
    }

    /// <summary>
    /// The JArray indexer throws for an out-of-range index before any type check.
    /// </summary>
    public static T QueryJArrayItem<T>(JArray arr, int index, JTokenType[] allowedtypes, string location)
    {
      int i;
      int l = allowedtypes.Length;
      var token = arr[index];
      for (i = 0; i < l; i++)
        if (allowedtypes[i] == token.Type)
          break;
      if (i == l)
        throw new JsonFormatException("Invalid type item " + index.ToString() + " in " + location + " : " + token.Type.ToString());
      return token.Value<T>();
    }

    /// <summary>
    /// An exact type match is required here; an Integer is not accepted for Float.
    /// </summary>
    public static T QueryJArrayItem<T>(JArray arr, int index, JTokenType allowedtype, string location)
    {
      var token = arr[index];
      if (token.Type != allowedtype)
        throw new JsonFormatException("Invalid type item " + index.ToString() + " in " + location + " : " + token.Type.ToString());
      return token.Value<T>();
    }

    /// <summary>
    /// The EXIF form "YYYY:MM:DD HH:MM:SS" becomes dot-separated parts, and the first three form
    /// the date. The time is dropped and the Kind is Unspecified. Fewer than three parts throws
    /// IndexOutOfRangeException, and an impossible date makes the DateTime constructor throw.
    /// </summary>
    public static DateTime? ParseEXIFDate(string date)
    {
      var dateparts = date.Replace(':','.').Replace(' ','.').Split('.');
      if (!int.TryParse(dateparts[0], out var dyear))
        return null;
      if (!int.TryParse(dateparts[1], out var dmonth))
        return null;
      if (!int.TryParse(dateparts[2], out var dday))
        return null;
      return new DateTime(dyear, dmonth, dday);
    }

    /// <summary>
    /// When cancelled, Task.Delay throws TaskCanceledException; otherwise the method returns
    /// SuccessResult.
    /// </summary>
    public static async Task<OperationResult> Delay(int milliseconds, CancellationToken? token = null)
    {
      if (token != null)
        await Task.Delay(milliseconds, token.Value).ConfigureAwait(false);
      else
        await Task.Delay(milliseconds).ConfigureAwait(false);
      return OperationResult.SuccessResult;
    }

    /// <summary>
    /// Puts analytics-style cookies with random numbers and the current Unix time into the cookie
    /// set named by cookieid.
    /// </summary>
    public static void InitRandomGACookies(string cookieid, string domain, string path)
    {
      var unixtime = ToUnixTime(DateTime.Now).ToStringInvariant();
      // doesn't really matter whether we generate the session ID
      HTTPRequest.SetCookie(cookieid, "_ga", string.Format(CultureInfo.InvariantCulture, "GA1.2.{0}.{1}", GetRandomValue(100000000, 999999999).ToStringInvariant(), unixtime), path, domain, null);
      HTTPRequest.SetCookie(cookieid, "_gcl_au", string.Format(CultureInfo.InvariantCulture, "1.1.{0}.{1}", GetRandomValue(1000000000, int.MaxValue).ToStringInvariant(), unixtime), path, domain, null);
      HTTPRequest.SetCookie(cookieid, "_gid", string.Format(CultureInfo.InvariantCulture, "GA1.2.{0}.{1}", GetRandomValue(1000000000, int.MaxValue).ToStringInvariant(), unixtime), path, domain, null);
      HTTPRequest.SetCookie(cookieid, "_gat", "1", path, domain, null);
      HTTPRequest.SetCookie(cookieid, "_dc_gtm_UA-00000000-1", "1", path, domain, null);
    }

    /// <summary>
    /// States of the ParseGACCustomVariable parser: between parts, after a part, or inside an
    /// unquoted, double-quoted or single-quoted part.
    /// </summary>
    enum GACCVParseState
    {
      PartOutside,
      PartFinished,
      PartNotQuoted,
      PartDoubleQuoted,
      PartQuoted
    }

    /// <summary>
    /// Parses a google-analytics-style custom variable string and returns a string for cookie
    /// </summary>
    /// <param name="data"></param>
    /// <param name="errmsg"></param>
    /// <returns></returns>
    public static string? ParseGACCustomVariable(string data, ref string errmsg)
    {
      // Reads comma-separated parts that are bare digits or quoted text with backslash escapes,
      // then returns them URL-encoded and joined with '='. Example: 1, "Plan", 'A b' gives
      // "1=Plan=A%20b". Some errors only set errmsg and parsing goes on, so errmsg can be set
      // while a string is still returned.
      int i, l = data.Length;
      var state = GACCVParseState.PartOutside;
      var tokenpart = new StringBuilder();
      var parts = new List<string>();
      for (i = 0; i < l; i++)
      {
        var c = data[i];
        switch (state)
        {
          case GACCVParseState.PartOutside:
            if (c == ',')
            {
              errmsg = "Met a comma while expecting a part in the custom variable assignment ("+data+")";
              return null;
            }
            if (c == ' ')
              continue;
            if (c == '\"')
            {
              state = GACCVParseState.PartDoubleQuoted;
              continue;
            }
            if (c == '\'')
            {
              state = GACCVParseState.PartQuoted;
              continue;
            }
            // Stepping i back makes the same character be read again in the new state.
            state = GACCVParseState.PartNotQuoted;
            i--;
            continue;
          case GACCVParseState.PartNotQuoted:
            // Unquoted parts are digits only. A non-digit ends the part, so "12ab" yields "12" and
            // then an errmsg for 'a'.
            if (c >= '0' && c <= '9')
            {
              tokenpart.Append(c);
              continue;
            }
            state = GACCVParseState.PartFinished;
            i--;
            continue;
          case GACCVParseState.PartDoubleQuoted:
            if (c == '"')
            {
              state = GACCVParseState.PartFinished;
              continue;
            }
            if (c == '\\')
            {
              // A backslash as the last character only sets errmsg; the loop then ends while still
              // inside the quotes, and the state check below returns null.
              if (i == l - 1)
              {
                errmsg = "Met a slash at the end of cust custom variable assignment ("+data+")";
                continue;
              }
              i++;
              // Only the quote character and the backslash can be escaped. Any other escaped
              // character sets errmsg and is dropped.
              if (data[i] == '"' || data[i] == '\\')
              {
                tokenpart.Append(data[i]);
                continue;
              }
              errmsg = "Met a slash but not sure how to interprete the next character (" + data[i] + ") in the custom variable assignment (" + data + ")";
              continue;
            }
            tokenpart.Append(data[i]);
            continue;
          case GACCVParseState.PartQuoted:
            if (c == '\'')
            {
              state = GACCVParseState.PartFinished;
              continue;
            }
            if (c == '\\')
            {
              if (i == l - 1)
              {
                errmsg = "Met a slash at the end of cust custom variable assignment ("+data+")";
                continue;
              }
              i++;
              if (data[i] == '\'' || data[i] == '\\')
              {
                tokenpart.Append(data[i]);
                continue;
              }
              errmsg = "Met a slash but not sure how to interprete the next character (" + data[i] + ") in the custom variable assignment (" + data + ")";
              continue;
            }
            tokenpart.Append(data[i]);
            continue;
          case GACCVParseState.PartFinished:
            // Spaces after a part are skipped. A comma commits the part, and any other character
            // only sets errmsg.
            if (c != ' ')
            {
              if (c == ',')
              {
                parts.Add(tokenpart.ToString());
                tokenpart.Clear();
                state = GACCVParseState.PartOutside;
                continue;
              }
              errmsg = "Met a " + c + " character while expecting a comma between parts in the custom variable assignment (" + data + ")";
            }
            continue;
        }
      }
      // Ending inside quotes, or just after a comma (PartOutside), returns null; so does empty
      // data.
      if (state == GACCVParseState.PartNotQuoted || state == GACCVParseState.PartFinished)
      {
        parts.Add(tokenpart.ToString());
        state = GACCVParseState.PartFinished;
      }
      if (state != GACCVParseState.PartFinished)
      {
        errmsg = "State is not PartFinished at the end of the custom variable assignment (" + data + ")";
        return null;
      }
      // URLEncode writes spaces as '+', which is turned back into %20 here.
      return string.Join("=", from p in parts
                              select URLEncode(p).Replace("+","%20", StringComparison.Ordinal));
    }

    /// <summary>
    /// Writes the legacy analytics cookies only when firsttime is set; otherwise nothing is
    /// written.
    /// </summary>
    public static void InitRandomUTMCookies(string cookieid, string domain, string path, string domainhash, string customvar, bool firsttime)
    {
      var unixtime = ToUnixTime(DateTime.Now);
      var unixtimes = unixtime.ToStringInvariant();
      var randomid = GetRandomString(10, "0123456789");
      int unixtime2, unixtime3;
      lock (random)
      {
        // Next(0, 2) returns 0 or 1, so each later timestamp is the same as or one second after
        // the previous one.
        unixtime2 = unixtime + random.Next(0, 2);
        unixtime3 = unixtime2 + random.Next(0, 2);
      }
      if (firsttime)
      {
        // The fields are joined with dots: domain hash, a 10-digit random id, the three
        // timestamps, then a visit count of 1.
        HTTPRequest.SetCookie(cookieid, "__utma", domainhash + '.' + randomid + '.' + unixtimes + '.' + unixtime2.ToString(CultureInfo.InvariantCulture) + '.' + unixtime3.ToString(CultureInfo.InvariantCulture) + ".1", path, domain, null);
        HTTPRequest.SetCookie(cookieid, "__utmb", domainhash + ".1.10." + unixtime3.ToString(CultureInfo.InvariantCulture), path, domain, null);
        HTTPRequest.SetCookie(cookieid, "__utmc", domainhash, path, domain, null);
        HTTPRequest.SetCookie(cookieid, "__utmt", "1", path, domain, null);
        HTTPRequest.SetCookie(cookieid, "__utmv", domainhash + ".1=" + URLEncode(customvar) + "=1", path, domain, null);
        HTTPRequest.SetCookie(cookieid, "__utmz", domainhash + '.' + unixtime3.ToString(CultureInfo.InvariantCulture) + ".1.1.utmcsr=(direct)|utmccn=(direct)|utmcmd=(none)", path, domain, null);
      }
    }

    /// <summary>
    /// Exact match of format under the invariant culture; a null value or a parse failure gives
    /// null.
    /// </summary>
    public static DateTime? ConvertStringToDate(string? value, string format)
    {
      if (value == null)
        return null;
      if (!DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
        return null;
      return dt;
    }

    /// <summary>
    /// Takes the direct children of every element named ConfigurationManager, skips those whose
    /// name starts with "typeof_", and maps each local name to its text. An element with an href
    /// such as "#id1" takes the text of the element whose id is "id1". Unresolved references are
    /// printed and dropped, and duplicate names make ToDictionary throw ArgumentException.
    /// </summary>
    public static Dictionary<string, string> ParseSoapXML(XDocument doc)
    {
      var elements = (from el in
                      (from el in doc.Descendants()
                       where el.Parent != null && el.Parent.Name.LocalName == "ConfigurationManager"
                       select el).ToArray()
                      where !el.Name.LocalName.StartsWith("typeof_", StringComparison.Ordinal)
                      select el).ToArray();
      return (from el in elements
              select ((Func<KeyValuePair<string?, string?>>)(() =>
              {
                var hrefs = (from attr in el.Attributes() where attr.Name.LocalName == "href" select attr).ToArray();
                if (hrefs.Length == 0)
                  return new KeyValuePair<string?, string?>(el.Name.LocalName, el.Value);
                // The first character of href, the '#', is removed before the id lookup.
                var reference = hrefs[0].Value.Substring(1);
                var referenced = (from elem in doc.Descendants() where (from attr in elem.Attributes() where attr.Name.LocalName == "id" && attr.Value == reference select attr).Any() select elem).ToArray();
                if (referenced.Length == 0)
                {
                  Console.WriteLine("Unable to find referenced value: " + reference);
                  return new KeyValuePair<string?, string?>(null, null);
                }
                return new KeyValuePair<string?, string?>(el.Name.LocalName, referenced[0].Value);
              }))() into kvp
              where kvp.Key != null
              select kvp).ToDictionary(kvp => kvp.Key!, kvp => kvp.Value!);
    }

    /// <summary>
    /// Loads the XML from a file path.
    /// </summary>
    public static Dictionary<string, string> ParseSoapFile(string path)
    {
      return ParseSoapXML(XDocument.Load(path));
    }

    /// <summary>
    /// Loads the XML from a stream.
    /// </summary>
    public static Dictionary<string, string> ParseSoapFile(Stream f)
    {
      return ParseSoapXML(XDocument.Load(f));
    }

    /// <summary>
    /// Accepts "yyyy-MM-ddTHH:mm:ss.fffZ" only, with a fraction and a trailing Z; a 10-character
    /// date-only string gets midnight appended. The digits after the dot are read as a plain
    /// millisecond count, so ".050" gives 50 ms and ".5" gives 5 ms. The result has Kind
    /// Unspecified even though the string ends in Z.
    /// </summary>
    public static DateTime ParseRFCDateString(string s)
    {
      if (s.Length == 10)
        s += "T00:00:00.000Z";
      var parts = s.Split('T');
      if (parts.Length != 2)
        throw new RFCDateFormatException("Unable to find T in an RFC date string '" + s + "'");
      if (!parts[1].EndsWith('Z'))
        throw new RFCDateFormatException("Unable to find the trailing Z in an RFC date string '" + s + "'");
      // Drops the Z and turns the dot into a colon, so a time without a fraction splits into 3
      // parts and throws below.
      parts[1] = parts[1][..(parts[1].Length-1)].Replace('.', ':');
      var datepart = parts[0].Split('-');
      if (datepart.Length != 3)
        throw new RFCDateFormatException("Unable to split date part into values in an RFC date string '" + s + "'");
      var dpnames = new[] { "year", "month", "day" };
      // For the error text, TakeWhile counts the parts before the first one equal to p, which
      // gives the index of that part's name.
      var dparts = (from p in datepart
                    select int.TryParse(p, out var retval) ? retval : throw new RFCDateFormatException("Unable to convert " + dpnames[datepart.TakeWhile(q => q != p).Count()] + " into integer in an RFC date string '" + s + "'")).ToArray();
      var timepart = parts[1].Split(':');
      if (timepart.Length != 4)
        throw new RFCDateFormatException("Unable to split time part into values in an RFC date string '" + s + "' : " + string.Join(":", timepart));
      var tpnames = new[] { "hour", "minute", "second", "msec" };
      var tparts = (from p in timepart
                    select int.TryParse(p, out var retval) ? retval : throw new RFCDateFormatException("Unable to convert " + tpnames[timepart.TakeWhile(q => q != p).Count()] + " into integer in an RFC time string '" + s + "'")).ToArray();
      return new DateTime(dparts[0], dparts[1], dparts[2], tparts[0], tparts[1], tparts[2], tparts[3]);
    }

    // a function which performs the specified number of positions of cyclic shift of characters 0-9, A-Z and a-z
    // for example, the result of a cyclic shift for 3 symbols ('5','W' and 'S') is ('6','X' and 'T')
    public static string CyclicShiftCharacters(string s, int shift = 1)
    {
      // Only 0-9, A-Z and a-z shift; other characters pass through. For '9' with shift 1: range is
      // 10 and minc is 48 - 10 = 38, so (57 - 38 + 1) % 10 + 38 + 10 = 48, which wraps to '0'. The
      // extra range offset keeps the dividend positive for small negative shifts: '0' with -1
      // gives '9'.
      int i;
      var groups = new[] { new[] { '0', '9' }, new[] { 'A', 'Z' }, new[] { 'a', 'z' } };
      var gcount = groups.Length;
      return new string((from char c in s.ToCharArray()
                         select ((Func<char>)(() =>
                         {
                           var vb = (byte)c;
                           i = 0;
                           while (i < gcount)
                           {
                             if (c >= groups[i][0] && c <= groups[i][1])
                             {
                               var range = groups[i][1] - groups[i][0] + 1;
                               var minc = (byte)groups[i][0] - range;
                               return (char)((vb - minc + shift) % range + minc + range);
                             }
                             i++;
                           }
                           return c;
                         }))()).ToArray());
    }

    /// <summary>
    /// Tries to parse a JSON string, originated from some HTTP request, composes an error object if the response is not OK
    /// </summary>
    /// <param name="jsonstr"></param>
    /// <param name="info"></param>
    /// <param name="r"></param>
    /// <param name="token"></param>
    /// <param name="error"></param>
    /// <returns></returns>
    public static bool TryParseJson(string jsonstr, string info, string stockid, HTTPRequest? r, [MaybeNullWhen(returnValue: false)] out JToken? token, [NotNullWhen(returnValue: false)] ref OperationError? error)
    {
      // Parses as a plain JToken.
      return TryParseJson<JToken>(jsonstr, info, stockid, r, out token, ref error);
    }

    /// <inheritdoc />
    public static bool TryParseJson<T>(string jsonstr, string info, string stockid, HTTPRequest? r, [MaybeNullWhen(returnValue: false)] out T? token, [NotNullWhen(returnValue: false)] ref OperationError? error)
      where T : JToken
    {
      try
      {
        // JToken.Parse accepts any JSON value. The cast fails, for example, when T is JObject and
        // the text is an array, and that failure is caught as InvalidCastException.
        token = (T)JToken.Parse(jsonstr);
      }
      catch (JsonReaderException ex)
      {
        token = null;
        error = new OperationError(ErrorTypes.ParseError, "Unable to parse JSON '" + jsonstr + "' " + info + ": " + ex.Message, r, stockid, null, false);
        return false;
      }
      catch (InvalidCastException ex)
      {
        token = null;
        error = new OperationError(ErrorTypes.ParseError, "Unable to convert token to " + typeof(T).Name + " " + info + ": " + ex.Message, r, stockid, null, false);
        return false;
      }
      // error is cleared on success, matching the NotNullWhen(false) contract.
      error = null;
      return true;
    }

    public static bool CheckTokenType(JToken? obj, JTokenType type, string info, string stockid, HTTPRequest r, ref OperationError? error, IOperationImage? img = null)
    {
      // A null obj counts as a mismatch and is reported as "null".
      if (obj?.Type != type)
      {
        error = new OperationError(ErrorTypes.ParseError, "Invalid type of token " + obj?.Path + " (" + (obj?.Type.ToString() ?? "null") + " instead of " + type.ToString() + " ) in JSON " + info, r, stockid, img, false);
        return false;
      }
      return true;
    }

    /// <summary>
    /// JSON types that each value type may come from; a type not listed here takes any token.
    /// </summary>
    static readonly Dictionary<Type, JTokenType[]> tokentypes = new Dictionary<Type, JTokenType[]>()
    {
      { typeof(string), new[] { JTokenType.String } },
      { typeof(int), new[] { JTokenType.Integer } },
      { typeof(long), new[] { JTokenType.Integer } },
      { typeof(double), new[] { JTokenType.Float, JTokenType.Integer } },
      { typeof(bool), new[] { JTokenType.Boolean } },
      { typeof(DateTime), new[] { JTokenType.Date } },
      { typeof(JObject), new[] { JTokenType.Object } },
      { typeof(JArray), new[] { JTokenType.Array } }
    };

    /// <summary>
    /// Passes when the token's JSON type fits T and its value converts to T; a JSON null passes,
    /// as default(T), only with allownullvalue. Otherwise error is set to a ParseError.
    /// </summary>
    public static bool CheckTokenType<T>(JToken? token, string info, string stockid, HTTPRequest r, out T? value, ref OperationError? error, IOperationImage? img, bool allownullvalue)
    {
      // Starts from default so value is set on every return path.
      value = default;
      if (token?.Type == JTokenType.Null && allownullvalue)
        return true;
      // A missing token or a JSON null fails here; so does a token whose type is not listed for T.
      // For int, 5 passes, but 5.0 (Float) fails; for double both pass.
      if (token == null || token.Type == JTokenType.Null || (tokentypes.TryGetValue(typeof(T), out var types) && !types.Contains(token.Type)))
      {
        error = new OperationError(ErrorTypes.ParseError, "Invalid type of token " + token?.Path + " (" + (token?.Type.ToString() ?? "null") + " instead of " + typeof(T).Name + " ) in JSON " + info, r, stockid, img, false);
        return false;
      }
      try
      {
        // A token that already is a T, such as a JObject asked for as JObject, is returned as the
        // same instance. Anything else goes through ToObject, and conversion errors are caught
        // below.
        value = token is T t ? t : token.ToObject<T>();
        return true;
      }
      catch (Exception ex)
      {
        error = new OperationError(ErrorTypes.ParseError, "Unable to convert token " + token.Path + " to " + typeof(T).Name + " in JSON " + info + ": " + ex.Message, r, stockid, img, false);
        return false;
      }
    }

    /// <summary>
    /// The path is resolved by SelectToken, or as a dotted name path when ignorecase is set. A
    /// missing obj or path sets a ParseError; otherwise CheckTokenType&lt;T&gt; validates and
    /// converts the token.
    /// </summary>
    public static bool CheckToken<T>(JToken? obj, string token, string info, string stockid, HTTPRequest r, [NotNullWhen(returnValue: true)] out T? value, [NotNullWhen(returnValue: false)] ref OperationError? error, IOperationImage? img = null, bool ignorecase = false, bool allownullvalue = false)
    {
      if (obj == null)
      { 
        error = new OperationError(ErrorTypes.ParseError, "Missing token <obj> in JSON " + info, r, stockid, img, false);
        value = default;
        return false;
      }
      
      var tokenObj = ignorecase ? FindTokenIgnoreCase(obj, token) : obj.SelectToken(token);
      if (tokenObj == null)
      { 
        error = new OperationError(ErrorTypes.ParseError, "Missing token " + obj.Path + "." + token + " in JSON " + info, r, stockid, img, false);
        value = default;
        return false;
      }
      return CheckTokenType<T>(tokenObj, info, stockid, r, out value, ref error, null, allownullvalue);
    }

    /// <summary>
    /// A JSON null counts as absent, the same as a missing path.
    /// </summary>
    public static bool DoesTokenExist(JToken obj, string token, bool ignorecase = false)
    {
      var tokenObj = !ignorecase ? obj?.SelectToken(token) : FindTokenIgnoreCase(obj, token);
      return (tokenObj?.Type ?? JTokenType.Null) != JTokenType.Null;
    }

    /// <summary>
    /// A JsonException from parsing becomes a ParseError result instead of propagating.
    /// </summary>
    public static OperationResult<JObject> ParseJObject(string stockid, HTTPRequest r, string s, string loc, IOperationImage? img = null)
    {
      try
      {
        return JObject.Parse(s).ToOperationResult();
      }
      catch (JsonException ex)
      {
        return new OperationError(ErrorTypes.ParseError, "Unable to parse " + loc + " response JSON : " + ex.Message, r, stockid, img, false);
      }
    }

    /// <summary>
    /// Every property value is checked as a string through FunctionalHelpers.CheckTokenType; the
    /// per-entry results are merged by MergeResults, and the merged pairs become the dictionary.
    /// </summary>
    public static OperationResult<Dictionary<string,string>> ConvertJObjectToDictionary(string stockid, HTTPRequest r, JObject obj, string loc)
    {
      return (from kvp in obj.Cast<KeyValuePair<string, JToken>>() select FunctionalHelpers.CheckTokenType<string>(kvp.Value, loc, stockid, r, null).Next(val => new KeyValuePair<string, string>(kvp.Key, val).ToOperationResult())).MergeResults().Next(entries => new Dictionary<string,string>(entries).ToOperationResult());
    }

    /// <summary>
    /// Same as ParseJObject but for a JSON array at the root.
    /// </summary>
    public static OperationResult<JArray> ParseJArray(string stockid, HTTPRequest r, string s, string loc, IOperationImage? img = null)
    {
      try
      {
        return JArray.Parse(s).ToOperationResult();
      }
      catch (JsonException ex)
      {
        return new OperationError(ErrorTypes.ParseError, "Unable to parse " + loc + " response JSON : " + ex.Message, r, stockid, img, false);
      }
    }

    /// <summary>
    /// Wraps the bool CheckToken with a case-sensitive lookup and returns the error as the result.
    /// </summary>
    public static OperationResult<T> CheckToken<T>(JToken? obj, string token, string info, string stockid, HTTPRequest r, IOperationImage? img = null, bool allownullvalue = false)
    {
      OperationError? error = null;
      if (!CheckToken<T>(obj, token, info, stockid, r, out var result, ref error, img, false, allownullvalue))
        return error!;
      return result.ToOperationResult();
    }

    /// <summary>
    /// Wraps the bool CheckTokenType with null values rejected.
    /// </summary>
    public static OperationResult<T> CheckTokenType<T>(JToken? token, string info, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      OperationError? error = null;
      if (!CheckTokenType<T>(token, info, stockid, r, out var result, ref error, img, false))
        return error!;
      return result.ToOperationResult();
    }

    /// <summary>
    /// A missing field or a JSON null yields defvalue; a present field must pass the full check.
    /// </summary>
    public static OperationResult<T> CheckTokenAllowMissing<T>(JObject obj, string token, T defvalue, string info, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      OperationError? error = null;
      if ((obj.SelectToken(token)?.Type ?? JTokenType.Null) != JTokenType.Null)
      {
        if (!CheckToken(obj, token, info, stockid, r, out T result, ref error, img))
          return error!;
        return result.ToOperationResult();
      }
      return defvalue.ToOperationResult();
    }

    /// <summary>
    /// Each element is checked as T, and the per-element results are merged by MergeResults.
    /// </summary>
    public static OperationResult<T[]> ParseUniformJArray<T>(JArray arr, string info, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      return arr.Select(tkn => FunctionalHelpers.CheckTokenType<T>(tkn, info, stockid, r, img)).MergeResults();
    }

    /// <summary>
    /// Only the upper bound of index is checked.
    /// </summary>
    public static OperationResult<string> RequireArrayItem(string[] arr, int index, string loc, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      if (index >= arr.Length)
        return new OperationError(ErrorTypes.ParseError, "Missing item " + index.ToStringInvariant() + " of " + loc, r, stockid, img, false);
      return arr[index].ToOperationResult();
    }

    /// <summary>
    /// With a format the match must be exact; without one, any form the invariant culture accepts
    /// is parsed. A time without an offset is taken as UTC in both cases.
    /// </summary>
    static bool TryParseDateTime(string raw, string? format, out DateTime date)
    {
      if (format != null)
        return DateTime.TryParseExact(raw, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date);
      return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date);
    }

    public static OperationResult<DateTime> ParseDateTime(string raw, string? format, string loc, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      if (!TryParseDateTime(raw, format, out var result))
        return new OperationError(ErrorTypes.ParseError, "Failed to convert " + loc + " to DateTime (raw value is '" + raw + "')", r, stockid, img, false);
      return result.ToOperationResult();
    }

    /// <summary>
    /// NumberStyles.Number allows a sign, a decimal point and thousands separators but no exponent,
    /// so "1,234.5" gives 1234.5.
    /// </summary>
    public static OperationResult<double> ParseDoubleValue(string raw, string loc, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      if (!double.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
        return new OperationError(ErrorTypes.ParseError, "Failed to convert " + loc + " to double (raw value is '" + raw + "')", r, stockid, img, false);
      return result.ToOperationResult();
    }

    /// <summary>
    /// Uses the current culture's number format.
    /// </summary>
    public static OperationResult<int> ParseIntValue(string raw, string loc, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      if (!int.TryParse(raw, out var result))
        return new OperationError(ErrorTypes.ParseError, "Failed to convert " + loc + " to int (raw value is '" + raw + "')", r, stockid, img, false);
      return result.ToOperationResult();
    }

    /// <summary>
    /// The resolver makes fields required, so a missing one throws a JsonException that is turned
    /// into a ParseError; a null top-level result is also reported.
    /// </summary>
    public static OperationResult<T> DeserializeJSON<T>(string json, string loc, string stockid, HTTPRequest r, IOperationImage? img = null)
    {
      try
      {
        var result = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
        {
          ContractResolver = JsonRequireContractResolver.Instance
        });
        if (result == null)
          return new OperationError(ErrorTypes.ParseError, "Got a null value after deserializing JSON in " + loc, r, stockid, img, false);
        return result.ToOperationResult();
      }
      catch (JsonException ex)
      {
        return new OperationError(ErrorTypes.ParseError, "Cannot deserialize JSON into object (" + typeof(T) + ") in " + loc + " : " + ex.Message, r, stockid, img, false);
      }
    }

    /// <summary>
    /// Makes every property Required.Always unless its member carries the compiler's
    /// NullableAttribute or JsonNotRequiredAttribute. Missing JSON fields therefore fail
    /// deserialization.
    /// </summary>
    class JsonRequireContractResolver : DefaultContractResolver
    {
      private JsonRequireContractResolver()
      {
      }
      protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
      {
        JsonProperty property = base.CreateProperty(member, memberSerialization);

        // The attribute is matched by full name.
        if (!member.CustomAttributes.Any(x => (x.AttributeType.FullName == "System.Runtime.CompilerServices.NullableAttribute") || (x.AttributeType == typeof(JsonNotRequiredAttribute))))
          property.Required = Required.Always;
        return property;
      }
      /// <summary>
      /// Shared resolver instance; the constructor is private, so code outside this class uses this
      /// one.
      /// </summary>
      public static JsonRequireContractResolver Instance = new JsonRequireContractResolver();
      /// <summary>
      /// A serializer preset with the same resolver, for code that needs a JsonSerializer instead
      /// of settings.
      /// </summary>
      public static JsonSerializer Serializer = new JsonSerializer()
      {
        ContractResolver = Instance
      };
    }

    /// <summary>
    /// Walks a dot-separated path one property at a time, ignoring case, so "Data.ID" finds
    /// {"data":{"id":1}}. Array indexes and other JSONPath syntax are not supported, and a step
    /// into a non-object gives null.
    /// </summary>
    private static JToken? FindTokenIgnoreCase(this JToken? obj, string path)
    {
      if (obj == null) return null;
      foreach(var p in path.Split("."))
      {
        obj = GetPropertyIgnoreCase(obj, p);
        if (obj == null) return null;
      }
        
      return obj;
    }

    private static JToken? GetPropertyIgnoreCase(this JToken token, string name)
    {
      // Non-object tokens have no properties, so the lookup returns null.
      var obj = token as JObject;
      if (obj == null) return null;
      obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var value);
      return value;
    }

    /// <summary>
    /// Tries to parse a date string
    /// </summary>
    /// <param name="dstr"></param>
    /// <param name="r"></param>
    /// <param name="stockid"></param>
    /// <param name="loc"></param>
    /// <param name="img"></param>
    /// <returns></returns>
    public static OperationResult<DateTime> TryParseDateTime(string dstr, HTTPRequest r, string stockid, string loc, IOperationImage? img = null)
    {
      // Uses the current culture and no style flags.
      if (!DateTime.TryParse(dstr, out var result))
        return new OperationError(ErrorTypes.ParseError, "Unable to parse " + loc, r, stockid, img, false);
      return result.ToOperationResult();
    }

    /// <summary>
    /// Helper function which tries to query a bunch of values from a JObject with whitelisted type checks
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    /// <param name="tokens"></param>
    /// <param name="info"></param>
    /// <param name="r"></param>
    /// <param name="stockid"></param>
    /// <param name="img"></param>
    /// <param name="allownullvalues"></param>
    /// <param name="optional"></param>
    /// <param name="canbenull"></param>
    /// <returns></returns>
    public static OperationResult<Dictionary<string, T>> CheckTokens<T>(JObject obj, string[] tokens, string info, string stockid, HTTPRequest r, IOperationImage? img = null, bool allownullvalues = false, IReadOnlySet<string>? optional = null, IReadOnlySet<string>? canbenull = null)
    {
      // Skips tokens listed in optional that are absent, and tokens listed in canbenull whose
      // value is JSON null; every other token must exist and convert to T. With tokens
      // ["id","note"], optional {"note"} and {"id":1}, only "id" is checked.
      return (from token in tokens where optional?.Contains(token) != true || obj.SelectToken(token) != null where canbenull?.Contains(token) != true || obj.SelectToken(token)?.Type != JTokenType.Null select CheckToken<T>(obj, token, info, stockid, r, img, allownullvalues).Next(value => new KeyValuePair<string, T>(token, value).ToOperationResult())).MergeResults().Next(values => new Dictionary<string, T>(values).ToOperationResult());
    }

    /// <summary>
    /// Removes tag markup and keeps the inner text, working from the last closing tag backward.
    /// "&lt;b&gt;Hi&lt;/b&gt; there" loses "&lt;/b&gt;" and then "&lt;b&gt;", leaving "Hi there".
    /// Tags with no closing tag, such as "&lt;br&gt;", are left in place. On any mismatch it logs,
    /// stops, and returns the text cleaned so far.
    /// </summary>
    public static string CleanHtmlTagsFromMessage(string message, string? stockid)
    {
        // stockid is only the log category, with "Tools" as the default.
        stockid ??= "Tools";
        int tagStart;
        while ((tagStart = message.LastIndexOf("</", StringComparison.Ordinal)) != -1)
        {
            int tagEnd = message.IndexOf('>', tagStart);
            if(tagEnd == -1)
            {
                DTrace.Log(stockid, "Failed to find closing tag end!");
                break;
            }
            var tagName = message.Substring(tagStart + 2, tagEnd - (tagStart + 2));
            if (string.IsNullOrEmpty(tagName))
            {
                DTrace.Log(stockid, "Parsed tag is empty for unknown reasons!");
                break;
            }

            // tagName is everything between "</" and '>', so name length plus 3 removes exactly
            // the closing tag.
            var tagedMessage = message.Remove(tagStart, tagName.Length + 3); //"</>".Length = 3
            var startTagP = $"<{tagName}";
            var tagedTagStart = tagedMessage.LastIndexOf(startTagP, StringComparison.Ordinal);
            if(tagedTagStart == -1)
            {
                DTrace.Log(stockid, $"Unable to find start of tag '{tagName}'");
                break;
            }
            var tagedTagEnd = tagedMessage.IndexOf('>', tagedTagStart);
            if(tagedTagEnd == -1)
            {
                DTrace.Log(stockid, $"Unable to find end of tag '{tagName}'");
                break;
            }
            // Removes the opening tag up to and including its '>', attributes included.
            tagedMessage = tagedMessage.Remove(tagedTagStart, tagedTagEnd + 1 - tagedTagStart);
            message = tagedMessage;
        }
        return message;
    }

    /// <summary>
    /// Calculates a SHA256 hash of the data and returns the result in byte string form
    /// </summary>
    /// <param name="data"></param>
    /// <param name="token"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static Task<OperationResult<byte[]>> ComputeSha256(string data, CancellationToken token, Encoding? encoding = null)
    {
      // Without an encoding, Encoding.Default is used, which is UTF-8 on current .NET.
      return ComputeSha256((encoding ?? Encoding.Default).GetBytes(data), token);
    }

    /// <summary>
    /// Calculates a SHA256 hash of the data and returns the result in byte string form
    /// </summary>
    /// <param name="data"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public static async Task<OperationResult<byte[]>> ComputeSha256(byte[] data, CancellationToken token)
    {
      // The stream is disposed after the awaited hash completes.
      await using var ms = new MemoryStream(data);
      return await ComputeSha256(ms, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Computes a SHA256 hash of the given stream and returns a byte string
    /// </summary>
    /// <param name="inputStream"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public static async Task<OperationResult<byte[]>> ComputeSha256(Stream inputStream, CancellationToken token)
    {
      try
      {
        // A new SHA256 instance per call, so the async path needs no lock.
        using var sha256Alg = SHA256.Create();
        return (await sha256Alg.ComputeHashAsync(inputStream, token).ConfigureAwait(false)).ToOperationResult();
      }
      catch (TaskCanceledException)
      {
        // A TaskCanceledException becomes a result constructed with true rather than being
        // rethrown.
        return new OperationResult<byte[]>(true);
      }
    }

    /// <summary>
    /// Removes words from the string, starting from the first punctuation sign, which are in the supplied list of words;
    /// good when you want to remove something like "<adjective> <forbiddenword>" and similar constructions
    /// </summary>
    /// <param name="s"></param>
    /// <param name="forbiddenWords"></param>
    /// <returns></returns>
    public static string CutForbiddenWords(string s, IEnumerable<string> forbiddenWords) =>
      Regex.Replace(s, @"((\w+|\s|([\w.-]+)|^)(" + string.Join('|', forbiddenWords.Select(Regex.Escape)) + @")\w{0,}([,.]\s|\s{0,}?))", "", RegexOptions.IgnoreCase);
  }
}
