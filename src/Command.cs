namespace Think.PDAServer.Client
{
  /// <summary>
  /// Protocol commands exchanged with the server; renumbering or reordering members changes their
  /// underlying integer values.
  /// </summary>
  internal enum Command
   {
      WELCOME,
      KEY,
      SESSIONS_LIST,
      STOPSESSION,
      STOPALLSESSIONS,
      /// <summary>
      /// A session transfer goes through a start marker, transfer steps, then an end marker.
      /// </summary>
      HAVINGSESSION_START,
      HAVINGSESSION,
      HAVINGSESSION_END,
      BYE,
      KILL,
      PING_CONN,
      PING,
      PONG,
      /// <summary>
      /// Answer to WELCOME from a server that talks without encryption.
      /// </summary>
      ITWORKING
   }
}
