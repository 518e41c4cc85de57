/*
 * Checks how FileGroup resolves storage from the file groups TestData seeds: which group holds
 * messages and which holds data, and how the paths inside them are built.
 */
using System;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class FileGroupTests
	{
		[Fact]
		public void PathsComeFromTheFileGroupsOfTheirKind()
		{
			TestData.AddFileGroups();
			Guid msgId = Guid.NewGuid();

			FileGroup groups = new FileGroup(GlobalConfig.ConnString, "/web/temp");

			Assert.False(groups.IsStoreMsgDB);
			Assert.Equal(TestData.MsgGroup, groups.GetMsgFileGroupId());
			Assert.Equal(TestData.DataGroup, groups.GetDataFileGroupId());
			// Paths join the group directory, the id's hash as a four-digit folder with
			// backslashes, and the id; for example, hash 7 gives folder 0007 and file <id>.eml.
			Assert.Equal(string.Format("{0}/msg\\{1:d4}\\{2}.eml", TestData.Store, McspUtil.GetHashValueFromGuid(msgId), msgId), groups.GetMsgFilePath(TestData.MsgGroup, msgId));
			Assert.Equal(string.Format("{0}/data\\{1:d4}", TestData.Store, McspUtil.GetHashValueFromGuid(msgId)), groups.GetDataFileFolder(TestData.DataGroup, msgId));
			// Asking for the message path of a data group yields an empty string, not an error.
			Assert.Equal("", groups.GetMsgFileGroup(TestData.DataGroup));
			Assert.Equal("/web/temp", groups.GetWebTemp());
			Assert.Equal(TestData.Store + "/share", groups.GetWebShareTemp());
		}
	}
}
