// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.GameContent;

public class CollectibleBehaviorGroundStorable : Vintagestory.API.Common.CollectibleBehavior { }
public class CollectibleBehaviorHandbookTextAndExtraInfo : Vintagestory.API.Common.CollectibleBehavior { }
public abstract class GuiHandbookPage { }
public class GuiHandbookTextPage : GuiHandbookPage { }
public interface ICustomHandbookPageContent { }
public interface IHandBookPageCodeProvider { }
public interface IContainedCustomName { }
public interface IContainedInteractable { }
public interface IContainedMeshSource { }
public interface IWrenchOrientable { }
