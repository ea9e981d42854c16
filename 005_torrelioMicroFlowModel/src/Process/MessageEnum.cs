namespace torrelio.MicroFlow.Model.Process
{
    /// <summary>
    /// Message outcome codes numbered 1 to 4, so 0 has no named member.
    /// </summary>
    public enum MessageEnum
    {
        WS_AcceptedMessage = 1,
        WS_RejectedMessage = 2,
        WS_Exception = 3,
        WS_NoRowsAffected = 4

    }
}
