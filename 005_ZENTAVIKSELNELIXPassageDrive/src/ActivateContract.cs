namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Contract state as PsgdLic.ActivateAuth returns it: the number the licence server answers
    /// (0 contract valid, 1 no contract) or PsgdLic's own error values (100 no network; 101-109
    /// connection and response errors, left unnamed: the tool treats them as an invalid licence).
    /// </summary>
    public enum ActivateContract
    {
        ACT_SUCCESS = 0,
        ACT_NOCONTRACT = 1,
        ACT_NONETWORK = 100,
    }
}
