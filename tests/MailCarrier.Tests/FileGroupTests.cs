using System;
using System.Data.SqlClient;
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
			Guid msgGroup = Guid.NewGuid(), dataGroup = Guid.NewGuid(), msgId = Guid.NewGuid();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.McFileGroupInsert(conn, null, msgGroup, (int)Mcsp.FileGroupType.Mailbox, "messages", "/store/msg", 1);
				Mcsp.McFileGroupInsert(conn, null, dataGroup, (int)Mcsp.FileGroupType.Filebox, "files", "/store/data", 1);
				Mcsp.McFileGroupInsert(conn, null, Guid.NewGuid(), (int)Mcsp.FileGroupType.WebShareTemp, "share", "/store/share", 0);
			}

			FileGroup groups = new FileGroup(GlobalConfig.ConnString, "/web/temp");

			Assert.False(groups.IsStoreMsgDB);
			Assert.Equal(msgGroup, groups.GetMsgFileGroupId());
			Assert.Equal(dataGroup, groups.GetDataFileGroupId());
			Assert.Equal(string.Format("/store/msg\\{0:d4}\\{1}.eml", McspUtil.GetHashValueFromGuid(msgId), msgId), groups.GetMsgFilePath(msgGroup, msgId));
			Assert.Equal(string.Format("/store/data\\{0:d4}", McspUtil.GetHashValueFromGuid(msgId)), groups.GetDataFileFolder(dataGroup, msgId));
			Assert.Equal("", groups.GetMsgFileGroup(dataGroup));
			Assert.Equal("/web/temp", groups.GetWebTemp());
			Assert.Equal("/store/share", groups.GetWebShareTemp());
		}
	}
}
