namespace ImmersiveWoodworking;

/// <summary>
/// Log chopper driver kinds.
/// </summary>
public enum ChopperDriverType
{
	/// <summary>
	/// Static is the first member and therefore the default value of an unset driver.
	/// </summary>
	Static,
	Rotate,
	Trip,
	Ride
}

/// <summary>
/// Log chopper part kinds.
/// </summary>
public enum ChopperPartKind
{
	Static,
	Mover,
	Hidden
}

/// <summary>
/// Sawhorse build stages.
/// </summary>
public enum SawhorseStage
{
	Stage1,
	Stage2,
	Complete
}

/// <summary>
/// Sawmill driver kinds.
/// </summary>
public enum SawmillDriverType
{
	/// <summary>
	/// Static is the first member and therefore the default value of an unset sawmill driver.
	/// </summary>
	Static,
	Rotate,
	Swing,
	Reciprocate,
	Rod,
	Feed,
	Follow,
	Ride
}

/// <summary>
/// Sawmill part kinds.
/// </summary>
public enum SawmillPartKind
{
	Static,
	Mover,
	Log
}

/// <summary>
/// Saw input form; <see cref="None"/> when there is no input.
/// </summary>
public enum SawInput
{
	/// <summary>
	/// None is the first member, so a default or zeroed value means no input.
	/// </summary>
	None,
	Log,
	DebarkedLog,
	LogSection
}

/// <summary>
/// Saw output mode.
/// </summary>
public enum SawMode
{
	/// <summary>
	/// Auto is the first member, so an unset saw mode defaults to it.
	/// </summary>
	Auto,
	Planks,
	Beams
}
