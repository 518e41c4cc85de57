/*
 * Keeps an approval line as one flat list of persons, each tagged with a step number, and converts
 * it to and from a steps/step/person XML string. The list stays in ascending step order with each
 * step's members next to each other: AddPerson inserts after a step's last member, Remove
 * renumbers steps without gaps, and GetXml and ParseXml both rely on that order. Step 1 holds the
 * writer at index 0, and DeleteApvLine never removes it. IsValid and ValidatePersonInfo check the
 * list against the user and organization tables through a SQL connection built from
 * GlobalConfig.ConnString.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Resource;

namespace TORVINIA.MailCarrier.WebSDK.Approval
{
  [Serializable]
  public class ApvLineManager
  {
    /// <summary>
    /// Value of the root's fixed attribute: ParseXml reads it, GetXml writes it, and FixedLine
    /// exposes it.
    /// </summary>
    bool _fixed;
    /// <summary>
    /// Persons of every step in one list; a step is the run of adjacent entries sharing a StepNo,
    /// and index 0 is the writer.
    /// </summary>
    List<ApvLinePerson> _personList = new List<ApvLinePerson>();

    public ApvLineManager ()
    {
      // Seeds one step with a single blank person of type 1, so the list is not empty and
      // index-based methods such as AddApvLine and SetWriter have an entry to work on.
      string aprvlineXml = "<steps fixed=\"false\"><step><person name=\"\" department=\"\" duid=\"\" type=\"1\"/></step></steps>";
      ParseXml(aprvlineXml);
    }

    /// <param name="apvXml"></param>
    public ApvLineManager (string apvXml)
    {
      // ParseXml's result is ignored, and it swallows only XmlException, so malformed XML leaves
      // an empty list; a missing attribute or a non-numeric type throws out of this constructor.
      ParseXml(apvXml);
    }

    public List<ApvLinePerson> ApvLineData
    {
      get { return _personList; }
    }

    public void AddApvLine ()
    {
      // The new step number is the last entry's StepNo plus one (last step 3 gives step 4),
      // holding one blank Decision person; the list must not be empty.
      ApvLinePerson p = new ApvLinePerson(_personList[_personList.Count - 1].StepNo + 1, "", "", "", ApprovalPerson.AppRights.Decision);
      _personList.Add(p);
    }

    public void DeleteApvLine ()
    {
      // Only the last step is removed, and never step 1, so with only the writer's step left this
      // does nothing.
      ApvLinePerson p = _personList[_personList.Count - 1]; 
      int stepNo = p.StepNo;
      if (stepNo > 1) _personList.RemoveAll(delegate(ApvLinePerson person){ return person.StepNo == stepNo; });
    }

    public void AddPerson (int stepNo, ApprovalPerson.AppRights right)
    {
      // idx <= 0 covers a step that does not exist (-1) and a step found only at index 0, the
      // writer's step 1; both open a new step, which then holds its blank Decision person plus the
      // requested one.
      int idx = _personList.FindLastIndex(delegate(ApvLinePerson person) { return person.StepNo == stepNo; });
      if (idx <= 0)
      {
        AddApvLine();
        stepNo = _personList[_personList.Count-1].StepNo;
      }
      // Searched again because stepNo may have changed; the new person goes right after the step's
      // last member to keep steps adjacent, e.g. steps [1,2,2,3] with AddPerson(2, r) give
      // [1,2,2,2,3].
      idx = _personList.FindLastIndex(delegate(ApvLinePerson person) { return person.StepNo == stepNo; });
      if (idx >= 1)
      {
        ApvLinePerson newPerson = new ApvLinePerson(_personList[idx].StepNo, "", "", "", right);
        if (idx == _personList.Count - 1)
        {
          _personList.Add(newPerson);
        }
        else
        {
          _personList.Insert(idx + 1, newPerson);
        }
      }
    }

    /// <param name="key"></param>
    public void Remove(Guid key)
    {
      ApvLinePerson person = _personList.Find(
        delegate(ApvLinePerson p)
        {
          // Persons are matched by their Guid key.
          return p.Key == key;
        });
      // Removing a Decision person drops its whole step; any other right removes just that entry.
      if (person.AppRight == ApprovalPerson.AppRights.Decision)
      {
        _personList.RemoveAll(delegate(ApvLinePerson p) { return (p.StepNo == person.StepNo); });
        // Renumbers in list order so steps stay consecutive: a higher StepNo starts the next
        // number and an equal one reuses it, e.g. [1,2,4,4,5] becomes [1,2,3,3,4]. This depends on
        // the list being in ascending step order.
        int step = 0;
        int prevStep = 0;
        foreach(ApvLinePerson apvLnPerson in _personList)
        {
          if (apvLnPerson.StepNo > prevStep)
          {
            prevStep = apvLnPerson.StepNo;
            apvLnPerson.StepNo = ++step;
          }
          else
          {
            apvLnPerson.StepNo = step;
          }
        }
      }
      else
      {
        _personList.Remove(person);
      }
    }

    /// <returns></returns>
    public string GetXml()
    {
      XmlDocument doc = new XmlDocument();
      XmlNode elStep;
      // Builds the same shape ParseXml reads, so the output can be passed back to the string
      // constructor.
      XmlNode elSteps = doc.CreateElement("steps");
      XmlAttribute attrFixed = doc.CreateAttribute("fixed");

      attrFixed.Value = (_fixed ? "true" : "false");
      elSteps.Attributes.Append(attrFixed);
      doc.AppendChild(elSteps);

      elStep = null;
      int stepNo = 0;
      foreach (ApvLinePerson person in _personList)
      {
        // A new step element starts whenever StepNo rises, and the previous one is appended only
        // then; the last step is appended after the loop.
        if (person.StepNo > stepNo)
        {
          if (elStep != null) elSteps.AppendChild(elStep);
          elStep = doc.CreateElement("step");
          stepNo = person.StepNo;
        }

        XmlNode elPerson = doc.CreateElement("person");
        XmlAttribute attrName = doc.CreateAttribute("name");
        XmlAttribute attrDept = doc.CreateAttribute("department");
        XmlAttribute attrDuid = doc.CreateAttribute("duid");
        XmlAttribute attrType = doc.CreateAttribute("type");
        attrName.Value = person.Name;
        attrDept.Value = person.Department;
        // duid is written as the Guid's string form and type as the numeric AppRights value, which
        // is what ParseXml parses back.
        attrDuid.Value = person.DuId.ToString();
        attrType.Value = ((int)person.AppRight).ToString();
        elPerson.Attributes.Append(attrName);
        elPerson.Attributes.Append(attrDept);
        elPerson.Attributes.Append(attrDuid);
        elPerson.Attributes.Append(attrType);
        elStep.AppendChild(elPerson);
      }
      if (elStep != null) elSteps.AppendChild(elStep);
      
      // The document is written without indentation through an XmlTextWriter into a StringWriter,
      // whose text is returned.
      StringWriter strMemXml = new StringWriter();
      XmlTextWriter xtwMemXml = new XmlTextWriter(strMemXml);

      doc.WriteTo(xtwMemXml);

      return strMemXml.ToString();
    }

    /// <param name="key"></param>
    /// <param name="name"></param>
    public void SetName(string key, string name)
    {
      // new Guid throws FormatException on a key that is not a Guid, while an unknown key is
      // ignored. Department and DuId are cleared, so a typed-in name no longer points at a
      // directory user; IsValid then reports it as error 1.
      Guid guidKey = new Guid(key);
      ApvLinePerson person =
        _personList.Find(
          delegate(ApvLinePerson p)
          {
            return p.Key == guidKey;
          });
      if (person != null)
      {
        person.Name = name;
        person.Department = "";
        person.DuId = Guid.Empty;
        person.Ambiguous = false;
      }
    }

    /// <param name="key"></param>
    /// <param name="name"></param>
    /// <param name="department"></param>
    /// <param name="duid"></param>
    public void SetPerson(string key, string name, string department, string duid)
    {
      Guid guidKey = new Guid(key);
      ApvLinePerson person =
        _personList.Find(
          delegate(ApvLinePerson p)
          {
            return p.Key == guidKey;
          });
      if (person != null)
      {
        person.Name = name;
        person.Department = department;
        // duid must also be a valid Guid string, or new Guid throws.
        person.DuId = new Guid(duid);
        person.Ambiguous = false;
      }
    }

    /// <param name="name"></param>
    /// <param name="department"></param>
    /// <param name="duid"></param>
    public void SetWriter(string name, string department, Guid duid)
    {
      // Index 0 is the writer; Ambiguous is left as it was.
      ApvLinePerson writer = _personList[0];
      writer.Name = name;
      writer.Department = department;
      writer.DuId = duid;
    }

    public bool FixedLine
    {
      get { return _fixed; }
      set { _fixed = value; }
    }

    /// <param name="errCode"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    public bool IsValid(out int errCode, out string errMsg, bool checkDuplicate = true)
    {
      errMsg = "";
      // Code 3 means the list holds nothing beyond the writer's entry.
      if (_personList.Count <= 1)
      {
        errCode = 3;
        errMsg = Resource.Approval.Error03;
        return false;
      }

      bool result = true;
      errCode = 0;
      DataSet ds;

      Dictionary<Guid, int> dupTable = new Dictionary<Guid, int>();
      using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
      {
        // Checks run per person in list order and stop at the first failure, so only one error
        // code and message comes back.
        foreach (ApvLinePerson aprvPerson in _personList)
        {
          if (aprvPerson.DuId == Guid.Empty)
          {
            errCode = 1;
            // The step shown is StepNo - 1, so the writer appears as step 0 and the first approval
            // step as 1.
            errMsg = string.Format("{0} ({1} {2}:{3})", Resource.Approval.Error01, Resource.Approval.Step, aprvPerson.StepNo - 1, aprvPerson.Name);
            result = false;
            break;
          }

          // Code 2 means the DuId has no row in the domain user table.
          ds = Mcsp.McDomainUserSelectById2(conn, aprvPerson.DuId);
          if (ds.Tables[0].Rows.Count == 0)
          {
            errCode = 2;
            errMsg = string.Format("{0} ({1} {2}:{3})", Resource.Approval.Error02, Resource.Approval.Step, aprvPerson.StepNo - 1, aprvPerson.Name);
            result = false;
            break;
          }
          
          if(checkDuplicate)
          {
            // Only persons after step 1 enter dupTable, so the writer may also appear as an
            // approver, but two approvers with the same DuId, in any steps, give code 4.
            if (dupTable.ContainsKey(aprvPerson.DuId))
            {
              errCode = 4;
              errMsg = string.Format("{0} ({1} {2}:{3})", Resource.Approval.Error04, Resource.Approval.Step, aprvPerson.StepNo - 1, aprvPerson.Name);
              result = false;
              break;
            }
            else if (aprvPerson.StepNo > 1)
            {
              dupTable.Add(aprvPerson.DuId, 0);
            }
          }
        }
      }
      return result;
    }

    public void ValidatePersonInfo()
    {
      using (SqlConnection conn = new SqlConnection (GlobalConfig.ConnString))
      {
        foreach (ApvLinePerson person in _personList)
        {
          // The writer's step is skipped; for each approver, organization rows are fetched by
          // DuId, and no rows marks the person Ambiguous.
          if (person.StepNo <= 1) continue;
          DataSet ds = Mcsp.McOrganizationSelectByDuId(conn, person.DuId);
          int cnt = ds.Tables[0].Rows.Count;
          if (cnt <= 0)
          {
            person.Ambiguous = true;
          }
          else
          {
            bool isOriginalFound = false;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
              string deptName = (string)row["orz_partname"];
              string userName = (string)row["orz_name"];
              string posName = McspUtil.IsNull(row["ort_name"], "");
              string rawUserID = (string)row["du_userId"];
              // Rebuilds a display name as the stored Name is formatted: for name U, position P
              // and user id u1 this gives "U P (u1)", or "U (u1)" without a position. A row
              // matching both name and department leaves the person unchanged.
              string tmpPersonName = ((posName != "") ? string.Format("{0} {1} ({2})", userName, posName, rawUserID) : string.Format("{0} ({1})", userName, rawUserID));
              if (person.Department == deptName && person.Name == tmpPersonName)
              {
                isOriginalFound = true;
                break;
              }
            }
            // With no match the first row's name and department are used, and two or more rows
            // flag the choice as Ambiguous. A match leaves Ambiguous as it was.
            if (!isOriginalFound)
            {
              DataRow row = ds.Tables[0].Rows[0];
              
              string deptName = (string)row["orz_partname"];
              string userName = (string)row["orz_name"];
              string posName = McspUtil.IsNull(row["ort_name"], "");
              string rawUserID =(string)row["du_userId"];
              person.Name = ((posName != "") ? string.Format("{0} {1} ({2})", userName, posName, rawUserID) : string.Format("{0} ({1})", userName, rawUserID));
              person.Department = deptName;
              if (cnt >= 2)
              {
                person.Ambiguous = true;
              }
            }
          }
        }
      }
    }

    #region Private Methods

    /// <summary>
    /// Steps are numbered by position from 1, and each child of a step becomes one person appended
    /// to _personList; it returns true only when the whole text was read.
    /// </summary>
    private bool ParseXml(string xml)
    {
      bool result = false;
      XmlNode rootNode;
      XmlNodeList personTags;
      XmlDocument parser = new XmlDocument();

      try
      {

        parser.LoadXml(xml);

        // The root element must be named steps.
        rootNode = parser.DocumentElement.SelectSingleNode("/steps");
        XmlAttribute attr = rootNode.Attributes["fixed"];
        // fixed becomes true only for the exact text "true"; without the attribute _fixed keeps
        // its value.
        if (attr != null) _fixed = attr.Value == "true";

        personTags = rootNode.SelectNodes("step");

        int stepNo = 0;
        foreach (XmlNode step in rootNode)
        {
          stepNo++;
          foreach (XmlNode person in step.ChildNodes)
          {
            string name = person.Attributes["name"].Value;
            string dept = person.Attributes["department"].Value;
            string duid = person.Attributes["duid"].Value;
            int type = int.Parse(person.Attributes["type"].Value);
            ApvLinePerson appPerson = new ApvLinePerson (stepNo, name, dept, duid, (ApprovalPerson.AppRights)type);
            _personList.Add(appPerson);
          }
        }
        result = true;

      }
      catch (XmlException)
      {
      }
      return result;
    }

    #endregion 
  }
}
