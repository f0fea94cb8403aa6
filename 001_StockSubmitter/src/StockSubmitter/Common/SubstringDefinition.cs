/*
 * Holds a Begin and an End string as one immutable pair.
 */
namespace StockSubmitter.Common
{
    internal struct SubstringDefinition
    {
        public string Begin { get; }
        public string End { get; }
        public SubstringDefinition(string begin, string end)
        {
            Begin = begin;
            End = end;
        }
    }
}
