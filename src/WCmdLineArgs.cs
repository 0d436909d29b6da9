using System;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// Parses case-insensitive command-line tokens into flags; unknown tokens are logged and
    /// ignored.
    /// </summary>
    public class WCmdLineArgs : IWCmdLineArgs
    {
        public void Parse(String[] args)
        {
            // No arguments at all is treated as a request for help.
            if(args == null || args.Length == 0)
            {
                Help = true;
                return;
            }

            Int32 index = 0;
            while (true)
            {
                if (!GetNextToken(args, ref index, out var ptoken))
                    break;

                if (ptoken == "/debugger")
                {
                    Debugger = true;
                }else if( ptoken == "/?" || ptoken == "/help")
                {
                    Help = true;
                }else if(ptoken == "/role")
                {
                    // /role takes the next non-empty token as its value, even if that token looks
                    // like another option.
                    if (GetNextToken(args, ref index, out var nptoken))
                        UserRole = nptoken;
                    else
                        Log.Warn("missing value for option /role in command line arguments");
                }else if ( ptoken == "check_for_update" || ptoken == "check_json")
                {
                    CheckUpdate = true;
                }else if(ptoken == "check_for_update_manual")
                {
                    CheckUpdateManual = true;
                }else if(ptoken == "install_update")
                {
                    InstallUpdate = true;
                }else if(Int32.TryParse(ptoken, out var result ) && result > 0)
                {
                    UserSessionId = result;
                }else if(ptoken == "cc_configs")
                {
                    UseControlCenterConfigs = true;
                }else if (ptoken == "self_update")
                {
                    SelfUpdate = true;
                }
                else
                {
                    Log.Warn(@"unsupported command line argument '" + ptoken + @"', ignored.");
                }
            }
        }

        /// <summary>
        /// Advances i past empty or whitespace-only entries and returns the next one trimmed and
        /// lower-cased; returns false once the arguments run out.
        /// </summary>
        Boolean GetNextToken(String[] args, ref Int32 i, out String token)
        {
            token = string.Empty;
            while( i >= 0 && i < args.Length && string.IsNullOrEmpty(token))
                token = args[i++].Trim().ToLowerInvariant();
            return !string.IsNullOrEmpty(token);
        }

        public static Func<IWCmdLineArgs> CreateInstance { get; set; } = () => new WCmdLineArgs();
        public Boolean Debugger { get; protected set; }
        public Boolean Help { get; protected set; }
        public String UserRole { get; protected set; }
        public Boolean CheckUpdate { get; protected set; }
        public Boolean CheckUpdateManual { get; protected set; }
        public Boolean InstallUpdate { get; protected set; }
        public Boolean UseControlCenterConfigs { get; protected set; }
        public Boolean SelfUpdate { get; protected set; }
        /// <summary>
        /// -1 means no session id was given on the command line.
        /// </summary>
        public Int32 UserSessionId { get; protected set; } = -1;
    }
}
