// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.Common.Entities;

public abstract class Entity { }

public abstract class EntityBehavior
{
    protected EntityBehavior(Entity entity) { this.entity = entity; }
    protected Entity entity;
    public abstract string PropertyName();
    public virtual void OnTesselation(ref Vintagestory.API.Common.Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements) { }
}
