namespace ElteVio.UWP
{
    /// <summary>
    /// 알림창 표시시 종류 분류 지원.
    /// </summary>
    public enum NotifyType
    {
        SuccessMessage,
        ErrorMessage,
        StatusMessage
    }
}
