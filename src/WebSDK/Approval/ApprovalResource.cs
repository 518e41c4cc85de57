/*
 * Copies six approval strings from the Resource.Approval resource class into settable properties
 * when constructed, so callers get one object holding the draft, decision, collaboration,
 * forwarding and routing rights-person texts plus the step text.
 */
using TORVINIA.MailCarrier.WebSDK;

namespace TORVINIA.MailCarrier.WebSDK.Approval
{
  public class ApprovalResource
  {
    /// <summary>
    /// Each property is read once here from the resource entry of the same name. Later changes go
    /// only through the public setters; the resource is not read again.
    /// </summary>
    public ApprovalResource()
    {
      AppRightsPerson_Draft = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppRightsPerson_Draft;
      AppRightsPerson_Decision = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppRightsPerson_Decision;
      AppRightsPerson_Collaboration = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppRightsPerson_Collaboration;
      AppRightsPerson_Forwarding = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppRightsPerson_Forwarding;
      AppRightsPerson_Routing = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppRightsPerson_Routing;
      AppStep = TORVINIA.MailCarrier.WebSDK.Resource.Approval.AppStep;
    }
    /// <summary>
    ///起草者
    /// </summary>
    public string AppRightsPerson_Draft
    {
      get; set;
    }
    /// <summary>
    ///有决定权者
    /// </summary>
    public string AppRightsPerson_Decision
    {
      get; set;
    }
    /// <summary>
    ///有会签权者
    /// </summary>
    public string AppRightsPerson_Collaboration
    {
      get; set;
    }
    /// <summary>
    ///有转发权者
    /// </summary>
    public string AppRightsPerson_Forwarding
    {
      get; set;
    }
    /// <summary>
    ///有传阅权者
    /// </summary>
    public string AppRightsPerson_Routing
    {
      get; set;
    }
    /// <summary>
    /// Filled from the Resource.Approval entry of the same name, like the five rights-person
    /// properties.
    /// </summary>
    public string AppStep
    {
      get; set;
    }
  }
}
