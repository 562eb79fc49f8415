using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Shows the "only when sneaking" placement error on the client when the item is used on a
    /// block without holding Shift.
    /// </summary>
    public class BehaviorSneakToPlace : CollectibleBehavior
    {
        private const string FailureCode = "onlywhensneaking";

        public BehaviorSneakToPlace(CollectibleObject collObj) : base(collObj) { }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
            ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            if (firstEvent == false || blockSel == null) return;
            // Only the error message is shown; handling is left untouched, so placement itself is
            // stopped elsewhere.
            if (byEntity?.Controls == null || byEntity.Controls.ShiftKey == true) return;

            // On the server the Api is not a client API, so this line does nothing there and no
            // error is triggered.
            ICoreClientAPI clientApi = byEntity.World?.Api as ICoreClientAPI;
            clientApi?.TriggerIngameError(collObj, FailureCode,
                Lang.Get("placefailure-" + FailureCode));
        }
    }
}
