// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Entities are plain data holders; animations are plain state (the host supplies the animation manager).
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public abstract class Entity
    {
        public long EntityId;
        public ICoreAPI Api;
        public IWorldAccessor World;
        public EntityPos Pos = new EntityPos();
        public EntityProperties Properties;
        public IAnimationManager AnimManager;
        /// <summary>
        /// Alive is a plain field that starts true and is set by nothing here, unlike the engine,
        /// where Alive is backed by the entity's watched attributes.
        /// </summary>
        public bool Alive = true;
        // The entity's behaviours, filled by the host; GetBehavior looks them up by name.
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
        public EntityBehavior GetBehavior(string name) => Behaviors.Find(b => b.PropertyName() == name);
        public virtual void StartAnimation(string code) => AnimManager?.StartAnimation(code);
        public virtual void StopAnimation(string code) => AnimManager?.StopAnimation(code);
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d XYZ => new Vec3d(X, Y, Z);
    }

    public class EntityProperties
    {
        public EntityClientProperties Client;
    }

    public class EntityClientProperties
    {
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>();
    }

    public abstract class EntityBehavior
    {
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        protected Entity entity;
        public abstract string PropertyName();
        public virtual void OnTesselation(ref Vintagestory.API.Common.Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements) { }
    }
}

namespace Vintagestory.API.Common
{
    public class EntityControls
    {
        public bool ShiftKey;
        public bool CtrlKey;
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public string PlayerUID;
        public Vec3d CameraPos = new Vec3d();
        public IAnimationManager TpAnimManager;
    }

    public class AnimationMetaData
    {
        public float AnimationSpeed = 1f;
        public AnimationMetaData Clone() => (AnimationMetaData)MemberwiseClone();
    }

    public interface IAnimationManager
    {
        IAnimator Animator { get; }
        bool StartAnimation(AnimationMetaData animdata);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
    }

    public interface IAnimator
    {
        RunningAnimation GetAnimationState(string code);
    }

    // The playback state of one animation: plain fields; Stop() ends it.
    public class RunningAnimation
    {
        public Animation Animation;
        public bool Active;
        public bool Running;
        public float CurrentFrame;
        public int Iterations;
        public float EasingFactor;
        public int? SoundPlayedAtIteration;
        public void Stop() { Active = false; Running = false; CurrentFrame = 0; Iterations = 0; }
    }
}
