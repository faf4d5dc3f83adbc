/*
 * Carries one session's identifying and descriptive details as settable string properties, with no
 * validation or behavior.
 */
namespace Think.PDAServer.Client.Data
{
   ///<summary>
   ///Dados da sessão
   ///</summary>
   public class SessionInfo
   {
      public string UserId { get; set; }
      public string SessionId { get; set; }
      /// <summary>
      /// A string rather than a time type, so no time format is enforced here.
      /// </summary>
      public string LastActionTime { get; set; }
      public string UserName { get; set; }
      public string DeviceId { get; set; }
      public string AppName { get; set; }
      public string DeviceType { get; set; }
   }
}
