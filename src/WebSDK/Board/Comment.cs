namespace TORVINIA.MailCarrier.WebSDK.Board
{
  /// <summary>
  /// A board comment. CommentEx holds every member a comment has (id, author, date, subject, and
  /// the question it answers on Q&amp;A boards), so Comment is that class under the name
  /// BoardNotice.SendMail4Comment takes.
  /// </summary>
  public class Comment : CommentEx
  {
  }
}
