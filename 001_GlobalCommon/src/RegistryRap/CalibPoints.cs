namespace GlobalCommon.RegistryRap
{
    /// <summary>
    /// Calibration point slots (index/3 = column, index%3 = row).
    /// </summary>
    public enum CalibPoints
    {
        _0, _1, _2, _3, _4, _5, _6, _7, _8
    }
}
