/*
 * Builds a small organisation chart straight into the tables, then checks how Organization and
 * OrganizationPart read, export, update and regroup it. xUnit runs the constructor for each fact,
 * so every test gets its own domain and chart. Chart flattens a loaded tree into one string, so a
 * whole structure is checked with a single comparison. Csv writes the input file for
 * UpdateFromCSV.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Contact;
using Xunit;
using NodeType = TORVINIA.MailCarrier.StgBase.Mcsp.OrgzNodeType;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>The organisation chart (WebSDK.Contact.Organization) of a new domain "Acme":
	/// titles Director and Staff; parts Dev (view order 1) with member carl and the external Partner, Sales
	/// (2) with ann (Director) and its part East with bob (Staff). No SDK call makes a chart's first rows,
	/// so they are stored with SQL.</summary>
	public class OrganizationTests
	{
		/// <summary>
		/// Field initializers run before the constructor body, so _domainId and _orId exist before
		/// the rows that need them are inserted; the constructor fills in the other ids.
		/// </summary>
		private readonly Guid _domainId = TestData.CreateDomain(), _orId = Guid.NewGuid(), _director, _staff, _dev, _sales, _east;
		private readonly Guid _ann, _bob, _carl;

		public OrganizationTests()
		{
			_ann = TestData.CreateUser(_domainId, "ann");
			_bob = TestData.CreateUser(_domainId, "bob");
			_carl = TestData.CreateUser(_domainId, "carl");
			TestData.Scalar("INSERT INTO dbo.McRsOrganization (or_id, or_owner_id, or_name) VALUES (@p0, @p1, 'Acme')", _orId, _domainId);
			_director = Title("Director", 2);
			_staff = Title("Staff", 1);
			// Guid.Empty as parent marks a top-level part, and view order puts Dev before Sales.
			_dev = Node(Guid.Empty, NodeType.Part, "Dev", 1);
			_sales = Node(Guid.Empty, NodeType.Part, "Sales", 2);
			_east = Node(_sales, NodeType.Part, "East", 1);
			// Member rows use view order 0; Carl gets no title, and Partner gets no member id,
			// only an external address.
			Node(_sales, NodeType.Member, "Kim, Ann", 0, _ann, _director);
			Node(_east, NodeType.Member, "Bob Park", 0, _bob, _staff);
			Node(_dev, NodeType.Member, "Carl Choi", 0, _carl);
			Node(_dev, NodeType.External, "Partner", 0, mail: "partner@example.test");
		}

		private Guid Title(string name, int order)
		{
			Guid id = Guid.NewGuid();
			TestData.Scalar("INSERT INTO dbo.McOrgzTitle (ort_id, or_id, ort_name, ort_vieworder) VALUES (@p0, @p1, @p2, @p3)", id, _orId, name, order);
			return id;
		}

		private Guid Node(Guid parent, NodeType type, string name, int order, Guid? member = null, Guid? title = null, string mail = null)
		{
			Guid id = Guid.NewGuid();
			// Absent ids and the address are sent as DBNull; CAST gives those parameters the
			// column's id type, so the nulls are accepted.
			TestData.Scalar("INSERT INTO dbo.McOrganization (orz_id, or_id, orz_parent, orz_name, orz_type, orz_vieworder, orz_member_id, ort_id, orz_extmailaddr)" +
				" VALUES (@p0, @p1, @p2, @p3, @p4, @p5, CAST(@p6 AS uuid), CAST(@p7 AS uuid), @p8)", id, _orId, parent, name, (int)type, order,
				(object)member ?? DBNull.Value, (object)title ?? DBNull.Value, (object)mail ?? DBNull.Value);
			return id;
		}

		/// <summary>The chart as "part[member account title, ...](subparts)" in load order.</summary>
		private static string Chart(OrganizationPart part)
		{
			// External members show their address where other members show their account; a member
			// with no title leaves a trailing space, e.g. "carl Carl Choi ".
			return part.Name + "[" + string.Join(", ", part.Members.Select(m => (m.OrgzType == NodeType.External ? m.ExternalMailAddress : m.MemberAccount)
				+ " " + m.Name + " " + m.Title)) + "](" + string.Join(" ", part.Parts.Select(Chart)) + ")";
		}

		private string Chart()
		{
			Organization org = new Organization(_orId);
			// Load(true) fills members and subparts at every level.
			org.Load(true);
			return string.Join(" ", org.Parts.Select(Chart));
		}

		private string Csv(params string[] lines)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
			// UTF-8 with a BOM, and CRLF after every line, the last one included.
			File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(true));
			return path;
		}

		[Fact]
		public void TheChartLoadsItsPartsMembersAndParentsAndGivesAccessFlags()
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Ann alone is granted Admin on the organisation, so GetAccessFlag below must
				// report Admin for her and None for bob.
				Mcsp.McResourceDomainUserInsert(conn, null, _ann, _orId, (int)Organization.RsAccessFlag.Admin);
			}
			Organization org = new Organization(_orId);
			// Load(false) gives just the top-level parts in view order, with no members and no
			// subparts.
			org.Load(false);
			Assert.Equal("Acme", org.Name);
			Assert.Equal("Dev[]() Sales[]()", string.Join(" ", org.Parts.Select(Chart)));

			Assert.Equal("Dev[carl Carl Choi , partner@example.test Partner ]() Sales[ann Kim, Ann Director](East[bob Bob Park Staff]())", Chart());
			org.Load(true);
			OrganizationPart east = org.Parts[1].Parts.Single();
			// A top-level part's Parent is null, and Members[1] of Dev is the external Partner.
			Assert.Equal(new object[] { _east, _sales, null, _bob, NodeType.Member, NodeType.External },
				new object[] { east.ID, east.Parent.ID, east.Parent.Parent, east.Members[0].MemberID, east.Members[0].OrgzType, org.Parts[0].Members[1].OrgzType });

			OrganizationPart sales = new OrganizationPart(_sales);
			sales.Load();
			// Loading a part twice keeps one copy of each member. Loaded this way, the member's
			// account is empty and the subpart East comes without its members.
			sales.Load();
			Assert.Equal("Sales[ Kim, Ann Director](East[]())", Chart(sales));
			Assert.Equal(_sales, sales.Parts[0].Parent.ID);
			Assert.Equal(Organization.RsAccessFlag.Admin, Organization.GetAccessFlag(_ann, _orId));
			Assert.Equal(Organization.RsAccessFlag.None, Organization.GetAccessFlag(_bob, _orId));
		}

		[Fact]
		public void TheChartExportsItsMembersOneRowEachWithThePartPath()
		{
			// A part named R/D under Dev, with Ann as Staff, tests escaping: a slash inside a name
			// is written as &#47;, so "/" is left to separate path levels.
			Node(Node(_dev, NodeType.Part, "R/D", 1), NodeType.Member, "Ann \"A\" Kim", 0, _ann, _staff);
			string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
			new Organization(_orId).ExportToCSV(csv);
			// There is one row per member, and external entries are left out. Fields with a comma
			// or a quote are quoted, with inner quotes doubled, and a missing title leaves the
			// last field empty.
			Assert.Equal(new[] { "carl,Dev,Carl Choi,", "ann,Dev/R&#47;D,\"Ann \"\"A\"\" Kim\",Staff", "ann,Sales,\"Kim, Ann\",Director", "bob,Sales/East,Bob Park,Staff" },
				File.ReadAllLines(csv, Encoding.UTF8));
		}

		[Fact]
		public void UpdatingFromCsvRenamesMovesAddsAndDropsMembersAsTheFileSays()
		{
			TestData.CreateUser(_domainId, "dave");
			// bob moves from Sales/East to Dev, and ann gets a new name and title. dave's path
			// creates QA and R/D under Dev. carl is missing from the file, and ghost is not a user
			// of the domain.
			new Organization(_orId).UpdateFromCSV(Csv("ann,Sales,Ann Kim,Staff", "bob,Dev,Bob Park,Staff", "dave,Dev/QA/R&#47;D,\"Han, Dave\",",
				"ghost,Dev,Nobody,"));

			// Carl is dropped and ghost is not added, while the external Partner stays and East
			// stays empty.
			Assert.Equal("Dev[bob Bob Park Staff, partner@example.test Partner ](QA[](R/D[dave Han, Dave ]())) Sales[ann Ann Kim Staff](East[]())", Chart());
			Guid qa = (Guid)TestData.Scalar("SELECT orz_id FROM dbo.McOrganization WHERE orz_name = 'QA' AND or_id = @p0", _orId);
			// The new QA part gets a domain access group whose id is the part's id, of type 22.
			Assert.Equal(22, TestData.Scalar("SELECT ag_type FROM dbo.McAccessGroup WHERE ag_id = @p0 AND dm_id = @p1", qa, _domainId));
		}

		[Fact]
		public void RebuildingTheAccessGroupsPutsEachMemberInItsPartsGroupsAndDropsTheRest()
		{
			Guid eve = TestData.CreateUser(_domainId, "eve");
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// eve is put in the Sales group without being on the chart, so the rebuild must
				// remove her.
				Mcsp.McAccessGroupUserInsert(conn, null, _sales, eve);
			}
			new Organization(_orId).RebuildAccessGroup();

			// Reads a group's user ids in sorted order, so the comparisons do not depend on row
			// order.
			Func<Guid, Guid[]> group = part =>
			{
				using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
					return McspEx.McAccessGroupUserSelectByGroup(conn, null, part).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => (Guid)r["du_id"]).OrderBy(g => g).ToArray();
			};
			// bob is in the Sales group through its subpart East, East holds just bob and Dev just
			// carl; eve is gone.
			Assert.Equal(new[] { _ann, _bob }.OrderBy(g => g).ToArray(), group(_sales));
			Assert.Equal(new[] { _bob }, group(_east));
			Assert.Equal(new[] { _carl }, group(_dev));

			// A second rebuild finds everyone in place already.
			new Organization(_orId).RebuildAccessGroup();
			Assert.Equal(new[] { _ann, _bob }.OrderBy(g => g).ToArray(), group(_sales));
		}
	}
}
