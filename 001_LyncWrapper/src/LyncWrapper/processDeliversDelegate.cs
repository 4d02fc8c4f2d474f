namespace LyncWrapper
{
    /// <summary>
    /// Handler to deliver lync crash status.
    /// </summary>
    /// <param name="crash">If Lync client has died</param>
    public delegate void processDeliversDelegate(bool crash);
}
