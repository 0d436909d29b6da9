/*
 * Checks how WCmdLineArgs.Parse turns tokens into the help flag, command flags, the /role value
 * and the user session id that IWCmdLineArgs exposes.
 */
using Xunit;

namespace weldaVo.Work.Tools.Tests
{
    public class CmdLineArgsTests
    {
        private static IWCmdLineArgs Parse(params string[] args)
        {
            var cmd = new WCmdLineArgs();
            cmd.Parse(args);
            return cmd;
        }

        [Fact]
        public void NoArgumentsMeansHelp()
        {
            Assert.True(Parse().Help);
            // With a params array, Parse(null) passes a null array, which must also mean help.
            Assert.True(Parse(null).Help);
            Assert.False(Parse("check_for_update").Help);
        }

        [Fact]
        public void RoleTakesTheNextTokenEvenWhenItLooksLikeAnOption()
        {
            // /role consumes the following token whatever it looks like, so "/?" becomes the role
            // and help stays off.
            var cmd = Parse("/role", "/?");
            Assert.Equal("/?", cmd.UserRole);
            Assert.False(cmd.Help);

            // Command words and option names match regardless of case; the blank token is passed
            // over, and the role is stored in lower case ("Dev" becomes "dev").
            cmd = Parse("INSTALL_UPDATE", "/Role", " ", "Dev");
            Assert.True(cmd.InstallUpdate);
            Assert.Equal("dev", cmd.UserRole);

            // /role as the last token leaves the role null.
            Assert.Null(Parse("/role").UserRole);
        }

        [Fact]
        public void OnlyAPositiveNumberIsTheSessionIdAndUnknownTokensAreIgnored()
        {
            // "0" and "-3" are not positive, so the session id keeps -1; "bogus" is ignored, and
            // check_json and cc_configs still set their flags.
            var cmd = Parse("check_json", "0", "-3", "bogus", "cc_configs");
            Assert.Equal(-1, cmd.UserSessionId);
            Assert.True(cmd.CheckUpdate);
            Assert.True(cmd.UseControlCenterConfigs);

            Assert.Equal(7, Parse("self_update", "7").UserSessionId);
        }
    }
}
