using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// The woodworking animations (chopping, sawing, debarking, driftwood breaking), for players whose body shape
    /// has none of its own. Conditional: if the body shape already defines all of them, nothing happens.
    /// Otherwise it clones the body shape at tesselation and appends the missing animations, taken from the
    /// vanilla seraph shape.
    /// </summary>
    public class EntityBehaviorChopAnim : EntityBehavior
    {
        static readonly AssetLocation SourceShape = new AssetLocation("game", "shapes/entity/humanoid/seraph-faceless.json");

        static readonly string[] CustomAnimCodes = {
            "woodchop", "woodchop-fp",
            "sawing", "sawing-fp",
            "debarking-barkspud", "debarking-barkspud-fp",
            "debarking-axe", "debarking-axe-fp",
            "debarking-knife", "debarking-knife-fp",
            "driftwood-break", "driftwood-break-fp",
        };

        // Shared, read-once copy of the matching animations from the vanilla seraph shape; each is cloned
        // before it is added to a body shape. If the source shape cannot be found, this behavior does nothing.
        static Animation[] sourceAnims;

        public EntityBehaviorChopAnim(Entity entity) : base(entity) { }

        public override string PropertyName() => "iw-chopanim";

        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            // Only the client tesselates player shapes for rendering; the server side and worlds
            // that are still loading are left as they are.
            if (entity.World == null || entity.World.Side != EnumAppSide.Client) return;
            if (entityShape == null) return;

            // A body shape with its own versions of these animations keeps them, and none are
            // added.
            if (HasAllCustomAnims(entityShape)) return; // body shape already provides them - nothing to add

            // The source list is filled once and then shared by every entity; a null result comes
            // from a missing seraph shape and is tried again next time.
            var anims = GetSourceAnims();
            if (anims == null || anims.Length == 0) return;

            // First (and necessary) time we need to modify the animations: clone the (possibly shared, cached) body shape.
            if (!shapeIsCloned)
            {
                // The incoming shape may be shared with other entities, so it is cloned before its
                // animation list is replaced.
                entityShape = entityShape.Clone();
                shapeIsCloned = true;
            }

            // copy-on-write on this clone - a new array, not element assignment.
            var list = entityShape.Animations != null ? entityShape.Animations.ToList() : new System.Collections.Generic.List<Animation>();
            for (int i = 0; i < anims.Length; i++)
            {
                var a = anims[i];
                // Existing codes win, so a shape that has only some of the animations keeps its
                // own and gains just the missing ones. Each added one is a clone so the shared
                // source is never changed.
                if (a?.Code != null && !list.Any(x => x.Code == a.Code)) list.Add(a.Clone());
            }
            entityShape.Animations = list.ToArray();
        }

        static bool HasAllCustomAnims(Shape shape)
        {
            if (shape?.Animations == null) return false;
            for (int i = 0; i < CustomAnimCodes.Length; i++)
            {
                string code = CustomAnimCodes[i];
                if (!shape.Animations.Any(a => a?.Code == code)) return false;
            }
            return true;
        }

        Animation[] GetSourceAnims()
        {
            if (sourceAnims != null) return sourceAnims;
            var src = Shape.TryGet(entity.Api, SourceShape);
            if (src?.Animations == null) return null;
            // Only the animations listed in CustomAnimCodes are kept from the seraph shape.
            sourceAnims = src.Animations.Where(a => a != null && a.Code != null && System.Array.IndexOf(CustomAnimCodes, a.Code) >= 0).ToArray();
            return sourceAnims;
        }
    }
}
