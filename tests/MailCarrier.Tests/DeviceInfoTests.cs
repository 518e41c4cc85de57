/*
 * Checks that a user's device list is built from two sources: the sync-key rows written per device
 * folder and the device details row. It also checks that requesting a remote wipe and removing a
 * device are both stored. Each check reloads the list through a new DomainUser, so it reads stored
 * state rather than the object the test changed.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mobile;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>A user's ActiveSync devices (WebSDK.Mobile.DeviceInfo).</summary>
	public class DeviceInfoTests
	{
		[Fact]
		public void DevicesAreListedWipedAndRemoved()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "oscar");
			string phone = Guid.NewGuid().ToString("N"), tablet = Guid.NewGuid().ToString("N");
			// Sync keys are written by the ActiveSync server, not by the SDK: two folders of the phone, one of the tablet.
			AddSyncKey(userId, phone, "iPhone", new DateTime(2026, 3, 1, 8, 0, 0), new DateTime(2026, 3, 2, 8, 0, 0));
			// The phone's two rows differ in both times, so the device list must take the earliest
			// first time and the latest sync time across them, as the FirstTime and SyncTime
			// asserts show.
			AddSyncKey(userId, phone, "iPhone", new DateTime(2026, 3, 1, 9, 0, 0), new DateTime(2026, 3, 5, 8, 0, 0));
			AddSyncKey(userId, tablet, "Android", new DateTime(2026, 4, 1, 8, 0, 0), new DateTime(2026, 4, 1, 8, 0, 0));
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Only the phone gets a details row, so the tablet is listed from its sync key
				// alone.
				Mcsp.AsDeviceInfoInsert(conn, null, phone, "iPhone15,2", "356938035643809", "Oscar's phone", "iOS 17.4", "en-US", "+1 555 0100");
			}

			DeviceInfo[] devices = new DomainUser(userId).GetDeviceInfoList();
			DeviceInfo device = devices.Single(d => d.ID == phone);
			// Two devices come from three rows, because sync keys are grouped by device id.
			Assert.Equal(2, devices.Length);
			Assert.Equal("iPhone", device.Type);
			Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0), device.FirstTime);
			Assert.Equal(new DateTime(2026, 3, 5, 8, 0, 0), device.SyncTime);
			Assert.Equal("iPhone15,2", device.Model);
			Assert.Equal("Oscar's phone", device.Name);
			Assert.Equal("iOS 17.4", device.OS);
			Assert.Equal("en-US", device.OSLanguage);
			Assert.Equal("+1 555 0100", device.PhoneNumber);
			Assert.Equal(DeviceInfo.RemoteWipeStatus.None, device.RemoteWipe);

			device.RequestRemoteWipe();
			// The Requested status is read back through a fresh list, so RequestRemoteWipe writes
			// it to the store.
			Assert.Equal(DeviceInfo.RemoteWipeStatus.Requested, new DomainUser(userId).GetDeviceInfoList().Single(d => d.ID == phone).RemoteWipe);

			device.Remove();
			// After Remove only the tablet is left: the phone's rows are gone while the other
			// device's stay.
			Assert.Equal(new[] { tablet }, new DomainUser(userId).GetDeviceInfoList().Select(d => d.ID));
		}

		/// <summary>
		/// Inserts one sync-key row with a new folder id and a fixed key; callers repeat it once
		/// per folder to give a device several rows.
		/// </summary>
		static void AddSyncKey(Guid userId, string deviceId, string deviceType, DateTime firstTime, DateTime syncTime)
		{
			TestData.Scalar("INSERT INTO dbo.AsSyncKeyCache (du_id, ak_deviceId, ak_deviceType, ak_folderId, ak_syncKey, ak_firstTime, ak_syncTime)" +
				" VALUES (@p0, @p1, @p2, NEWID(), '1', @p3, @p4)", userId, deviceId, deviceType, firstTime, syncTime);
		}
	}
}
