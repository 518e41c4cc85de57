/*
 * Tests ApvLineManager on approval lines written as XML by Person and Line, which ApprovalTests
 * also uses to build its lines. Chart adds organisation nodes through the stored procedure
 * wrappers, so ValidatePersonInfo and referees can find names, parts and titles. The first two
 * tests need no users; the IsValid and ValidatePersonInfo tests create a domain and users first.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Approval;
using Xunit;
using Rights = TORVINIA.MailCarrier.WebSDK.Approval.ApprovalPerson.AppRights;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Organisation chart nodes through the SDK's own calls: parts at the top, members under a title.</summary>
	static class Chart
	{
		/// <summary>
		/// One organisation id for the test run, shared by every node Chart creates.
		/// </summary>
		private static readonly Guid Org = Guid.NewGuid();

		public static Guid Part(string name)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				return Mcsp.McOrganizationInsert(conn, null, Org, name, (int)Mcsp.OrgzNodeType.Part, Guid.Empty, Guid.Empty);
			}
		}

		public static Guid Member(Guid part, Guid user, string name, string title, int titleOrder = 1)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Guid node = Mcsp.McOrganizationInsert(conn, null, Org, name, (int)Mcsp.OrgzNodeType.Member, user, part);
				// The member node is inserted first and then updated with a title row made in the
				// same organisation; titleOrder is the order value stored with that title.
				Mcsp.McOrganizationUpdate2(conn, null, node, name, Mcsp.McOrgzTitleInsert(conn, null, Org, title, titleOrder));
				return node;
			}
		}
	}

	/// <summary>Approval lines (ApvLineManager) and the approval labels.</summary>
	public class ApvLineTests
	{
		internal static string Person(string name, string department, object duid, Rights type)
		{
			// The rights are written as the enum's integer value.
			return string.Format("<person name=\"{0}\" department=\"{1}\" duid=\"{2}\" type=\"{3}\"/>", name, department, duid, (int)type);
		}

		internal static string Line(params string[] steps)
		{
			// Each argument becomes one step, so person elements joined into one argument share a
			// step, as B and C do below.
			return "<steps fixed=\"false\">" + string.Concat(steps.Select(s => "<step>" + s + "</step>")) + "</steps>";
		}

		private static string[] Steps(ApvLineManager line)
		{
			return line.ApvLineData.Select(p => p.StepNo + " " + p.Name + " " + p.AppRight).ToArray();
		}

		[Fact]
		public void IsValidFindsAnEmptyLineAndAPersonWithoutAUserBeforeAskingTheDatabase()
		{
			int code;
			string msg;
			// An empty line fails with code 3, and a line with one blank person fails with code 1,
			// naming step 0.
			Assert.False(new ApvLineManager().IsValid(out code, out msg));
			Assert.Equal(new object[] { 3, "The approval line has no approvers." }, new object[] { code, msg });

			ApvLineManager line = new ApvLineManager();
			line.AddApvLine();
			Assert.False(line.IsValid(out code, out msg));
			Assert.Equal(new object[] { 1, "No user is set for this approver. (Step 0:)" }, new object[] { code, msg });
		}

		[Fact]
		public void RemovingADecisionDropsItsStepAndRenumbersTheRestAndTheXmlKeepsTheSteps()
		{
			ApvLineManager line = new ApvLineManager(Line(Person("W", "", Guid.NewGuid(), Rights.Draft), Person("A", "", Guid.NewGuid(), Rights.Decision),
				Person("B", "", Guid.NewGuid(), Rights.Decision) + Person("C", "", Guid.NewGuid(), Rights.Collaboration), Person("D", "", Guid.NewGuid(), Rights.Decision)));

			// Removing A, the Decision on step 2, moves B and C onto step 2 and D onto step 3.
			line.Remove(line.ApvLineData[1].Key);
			Assert.Equal(new[] { "1 W Draft", "2 B Decision", "2 C Collaboration", "3 D Decision" }, Steps(line));
			// Removing C, a collaborator sharing step 2, leaves the numbers alone, and the round
			// trip through GetXml keeps them.
			line.Remove(line.ApvLineData[2].Key);
			Assert.Equal(new[] { "1 W Draft", "2 B Decision", "3 D Decision" }, Steps(new ApvLineManager(line.GetXml())));

			// Three calls on the three-entry line W, B, D still leave the drafter W.
			line.DeleteApvLine();
			line.DeleteApvLine();
			line.DeleteApvLine();
			Assert.Equal(new[] { "1 W Draft" }, Steps(line));
		}

		[Fact]
		public void IsValidWantsEveryPersonToBeAUserAndOnTheLineOnce()
		{
			Guid domain = TestData.CreateDomain(), writer = TestData.CreateUser(domain, "apvwriter"), first = TestData.CreateUser(domain, "apvfirst");
			string w = Person("Writer", "", writer, Rights.Draft), f = Person("First", "", first, Rights.Decision);
			int code;
			string msg;

			Assert.True(new ApvLineManager(Line(w, f)).IsValid(out code, out msg));
			Assert.Equal(0, code);
			// A duid that is no user gives code 2 and a person on the line twice gives code 4; the
			// message names the step and the person.
			Assert.False(new ApvLineManager(Line(w, f, Person("Gone", "", Guid.NewGuid(), Rights.Decision))).IsValid(out code, out msg));
			Assert.Equal(new object[] { 2, "This approver is no longer a user. (Step 2:Gone)" }, new object[] { code, msg });
			ApvLineManager twice = new ApvLineManager(Line(w, f, f));
			Assert.False(twice.IsValid(out code, out msg));
			Assert.Equal(new object[] { 4, "This approver is already on the approval line. (Step 2:First)" }, new object[] { code, msg });
			// With false as the third argument the duplicate passes.
			Assert.True(twice.IsValid(out code, out msg, false));
		}

		[Fact]
		public void ValidatePersonInfoTakesNameAndDepartmentFromTheChartAndFlagsWhatIsNotClear()
		{
			Guid domain = TestData.CreateDomain(), kim = TestData.CreateUser(domain, "apvkim"), lee = TestData.CreateUser(domain, "apvlee"),
				park = TestData.CreateUser(domain, "apvpark");
			Chart.Member(Chart.Part("Sales"), kim, "Kim", "Manager");
			Chart.Member(Chart.Part("R&D"), lee, "Lee", "Researcher", 1);
			Chart.Member(Chart.Part("Ops"), lee, "Lee", "Engineer", 2);
			ApvLineManager line = new ApvLineManager(Line(Person("Writer", "", Guid.NewGuid(), Rights.Draft),
				Person("Kim Manager (apvkim)", "Sales", kim, Rights.Decision), Person("Lee (old)", "Old", lee, Rights.Decision), Person("Park", "", park, Rights.Decision)));

			// Kim matches the chart and is kept; Lee has two chart entries and takes the Ops one
			// with its title but is flagged; Park, not on the chart, keeps his values and is
			// flagged; the writer is not flagged.
			line.ValidatePersonInfo();

			Assert.Equal(new[] { "Writer  False", "Kim Manager (apvkim) Sales False", "Lee Engineer (apvlee) Ops True", "Park  True" },
				line.ApvLineData.Select(p => p.Name + " " + p.Department + " " + p.Ambiguous));
		}

		[Fact]
		public void ApprovalLabelsLoadFromTheResources()
		{
			ApprovalResource labels = new ApprovalResource();
			Assert.Equal(new[] { "Drafter", "Approver", "Collaborator", "Forwarding", "Routing", "Approval step {0}" }, new[] { labels.AppRightsPerson_Draft,
				labels.AppRightsPerson_Decision, labels.AppRightsPerson_Collaboration, labels.AppRightsPerson_Forwarding, labels.AppRightsPerson_Routing, labels.AppStep });
			// AppRightName for Circulation is empty.
			Assert.Equal(new[] { "Draft", "Decision", "Collaboration", "Reference", "" }, new[] { Rights.Draft, Rights.Decision, Rights.Collaboration, Rights.Refer,
				Rights.Circulation }.Select(r => new ApvLinePerson(2, "", "", "", r).AppRightName));
		}
	}
}
