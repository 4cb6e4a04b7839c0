namespace BlowDartMod
{
    /// <summary>
    /// What a dart is dosed with. The declared order is the dose cycle (Compat.Loads sorts by it);
    /// None is the empty dart.
    /// </summary>
    internal enum Dose { None, Lsd, Opioid, Weed, Shrooms, Pcp, Ketamine, Dxm, Salvia, Steroid, Carfentanil }
}
