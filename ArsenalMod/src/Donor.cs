namespace ArsenalMod;

/// <summary>
/// The game gun a new gun is cut from. The numbers are published (ArsenalApi writes them), so they stay fixed.
/// </summary>
internal enum Donor { Pistol = 0, Revolver = 1, Shotgun = 2 }
