extern alias psgdactivate;

using System.IO;
using LicenseServerStandIn;
using Microsoft.Win32;
using Xunit;
using ZENTAVIK.SELNELIX.PassageDrive;
using ActivateContract = psgdactivate::ZENTAVIK.SELNELIX.PassageDrive.ActivateContract;

namespace PassageDrive.Tests
{
    /// <summary>The activation tool (005): activation file, then the contract check it runs before the service.</summary>
    public class PsgdactivateTests
    {
        private const string ProductKey = @"SOFTWARE\ZENTAVIK\Flex Work Place\PassageDrive";

        /// <summary>An activation file as the project's own encryption makes it.</summary>
        private static string MakeActivateFile()
        {
            string dir = TestEnvironment.NewFolder();
            string plain = Path.Combine(dir, "activate.ini");
            File.WriteAllText(plain,
                "[Setup]\r\nCorpId=CORP01\r\nWorkspaceType=1\r\n" +
                "[System]\r\nWorkspaceLocation=1\r\nRAMDiskSize=512\r\nRAMDiskDriveLetter=r\r\nVolatileType=1\r\n" +
                "[Option]\r\nGroupName=Sales\r\n");
            string dat = Path.Combine(dir, "activate.DAT");
            Assert.Equal(PsgdErr.Success_Start, new SupportSafetyFile().Encrypt(plain, dat));
            return dat;
        }

        [Fact]
        public void ActivateFile_IsDecryptedIntoItsValues()
        {
            var control = new ActivateControl(MakeActivateFile());
            control.ActivateInfo = control.DecryptActivateFile();

            Assert.NotNull(control.ActivateInfo);
            Assert.Equal("CORP01", control.ActivateInfo.CorpID);
            Assert.Equal((int)WorkspaceLocationType.RamDisk, control.ActivateInfo.WorkspaceLocation);
            Assert.Equal(512, control.ActivateInfo.RAMDiskSize);
            Assert.Equal("Sales", control.ActivateInfo.GroupName);
            Assert.Equal("R:", control.ConfirmParameterDriveLetter(control.ActivateInfo.RAMDiskDriveLetter, control.ActivateInfo.WorkspaceLocation));
            // Local without a letter: automatic, as the service's activation then picks one.
            Assert.Equal("*", control.ConfirmParameterDriveLetter(null, (int)WorkspaceLocationType.Local));
        }

        [Fact]
        public void DamagedActivateFile_GivesNoValues()
        {
            string dat = MakeActivateFile();
            byte[] bytes = File.ReadAllBytes(dat);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(dat, bytes);

            Assert.Null(new ActivateControl(dat).DecryptActivateFile());
        }

        [Fact]
        public void ContractCheck_RefusedByTheLicenceServer_IsNoSuccess()
        {
            using (var server = new RefusingLicenseServer())
            {
                using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
                {
                    key.SetValue("ActivateAuthURL", server.BaseUrl + "selnelix/api/contract/CORP01");
                }
                var control = new ActivateControl(MakeActivateFile());
                control.ActivateInfo = control.DecryptActivateFile();

                var status = (ActivateContract)new PsgdLic().ActivateAuth(control.ActivateInfo.CorpID);

                Assert.Equal(ActivateContract.ACT_NOCONTRACT, status);
                Assert.Equal(new[] { "/selnelix/api/contract/CORP01" }, server.Requests.ToArray());
            }
        }
    }
}
