/*
 * Adds browser-style fetch metadata headers and Origin to a request, deriving the site relation
 * from the URL of the request that led to it.
 */
using System.Buffers;
using System.Collections.Generic;

namespace StockSubmitter.Net {
	public class SecFetchParams {
		public ReqFetchMode Mode { get; }
		public bool DisableOrigin { get; }
		public string Dest { get; }
		public bool ForceOrigin { get; }
		public string ModeStr { get; }

		static Dictionary<ReqFetchMode,string> modemap = new Dictionary<ReqFetchMode,string>() {
				{ ReqFetchMode.UserNavigate,"navigate" },
				{ ReqFetchMode.Navigate,"navigate" },
				{ ReqFetchMode.NoCORS,"no-cors" },
				{ ReqFetchMode.CORS,"cors" },
			};

		/// <summary>
		/// An empty dest becomes document for the two navigate modes and empty for the others. A
		/// null dest is kept and suppresses the Sec-Fetch-Dest header. A mode missing from modemap
		/// makes the indexer throw KeyNotFoundException.
		/// </summary>
		public SecFetchParams(ReqFetchMode mode,bool disableorigin = false,string dest = "",bool forceorigin = false) {
			this.Mode=mode;
			this.DisableOrigin=disableorigin;
			this.Dest=dest;
			this.ForceOrigin=forceorigin;

			if(this.Dest!=null && this.Dest.Length==0)
				this.Dest=(mode==ReqFetchMode.Navigate || mode==ReqFetchMode.UserNavigate ? "document" : "empty");

			this.ModeStr=modemap[mode];
		}

		public void SetRequestSecurityData(HTTPRequestParams rparams , HTTPRequest origin) {
			if(this.Dest!=null)
				rparams.AddCustomHeader("Sec-Fetch-Dest",this.Dest);

			rparams.AddCustomHeader("Sec-Fetch-Mode",this.ModeStr);

			// With no originating request, the site is none. Same-origin is checked before
			// same-site, so a same-origin pair is never labelled same-site.
			if(origin==null)
				rparams.AddCustomHeader("Sec-Fetch-Site","none");
			else {
				if(rparams.IsSameOrigin(origin.Parameters.URL))
					rparams.AddCustomHeader("Sec-Fetch-Site","same-origin");
				else if(rparams.IsSameSite(origin.Parameters.URL))
					rparams.AddCustomHeader("Sec-Fetch-Site","same-site");
				else
					rparams.AddCustomHeader("Sec-Fetch-Site","cross-site");
			}

			// ForceOrigin sends Origin in any mode; otherwise only CORS requests without
			// DisableOrigin get it. Neither case applies without an origin request.
			if(this.ForceOrigin && origin!=null)
				rparams.AddCustomHeader("Origin",HTTPRequestParams.GetOrigin(origin.Parameters.URL));
			else if(this.Mode==ReqFetchMode.CORS && !this.DisableOrigin && origin!=null)
				rparams.AddCustomHeader("Origin",HTTPRequestParams.GetOrigin(origin.Parameters.URL));


			// Only user-initiated navigation carries Sec-Fetch-User.
			if(this.Mode==ReqFetchMode.UserNavigate) {
				rparams.AddCustomHeader("Sec-Fetch-User","?1");
			}
		}
	}
}
