/*
 * Turns the raw argument array into flags and values. Each non-blank argument is trimmed,
 * lower-cased and matched against the known switches; unknown tokens are logged as a warning and
 * skipped.
 */
using System;

namespace weldaVo.Work.Tools
{
    public class WCmdLineArgs : IWCmdLineArgs
    {
        public void Parse(String[] args)
        {
            // An empty or missing argument array sets Help and nothing else.
            if(args == null || args.Length == 0)
            {
                Help = true;
                return;
            }

            Int32 index = 0;
            while (true)
            {
                if (!GetNextToken(args, ref index, out var token))
                    break;

                if (token == "/debugger")
                {
                    Debugger = true;
                }else if( token == "/?" || token == "/help")
                {
                    Help = true;
                }else if(token == "/role")
                {
                    // Takes the next non-blank token as the role even if it looks like a switch,
                    // so "/role /help" sets the role to "/help". The value is lower-cased like
                    // every other token.
                    if (GetNextToken(args, ref index, out var role))
                        UserRole = role;
                    else
                        Log.Warn("missing value for option /role in command line arguments");
                }else if ( token == "check_for_update" || token == "check_json")
                {
                    CheckUpdate = true;
                }else if(token == "check_for_update_manual")
                {
                    CheckUpdateManual = true;
                }else if(token == "install_update")
                {
                    InstallUpdate = true;
                }else if(Int32.TryParse(token, out var result ) && result > 0)
                {
                    UserSessionId = result;
                }else if(token == "cc_configs")
                {
                    UseControlCenterConfigs = true;
                }else if (token == "self_update")
                {
                    SelfUpdate = true;
                }
                else
                {
                    Log.Warn(@"unsupported command line argument '" + token + @"', ignored.");
                }
            }
        }

        /// <summary>
        /// Moves i past blank entries and past the token it returns, so repeated calls walk through
        /// the array. At the end it returns false with an empty token.
        /// </summary>
        Boolean GetNextToken(String[] args, ref Int32 i, out String token)
        {
            token = string.Empty;
            while( i >= 0 && i < args.Length && string.IsNullOrEmpty(token))
                token = args[i++].Trim().ToLowerInvariant();
            return !string.IsNullOrEmpty(token);
        }

        /// <summary>
        /// This settable factory produces the parser, so a different IWCmdLineArgs can be supplied
        /// in its place.
        /// </summary>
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
        /// Stays -1 unless a positive number appears; when several appear, the last one wins.
        /// </summary>
        public Int32 UserSessionId { get; protected set; } = -1;
    }
}
