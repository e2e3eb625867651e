// Game stand-in: animation configs and block entity animations; a clip is only marked active or not, nothing is drawn.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1;
        public JsonObject Attributes = new(null);
        public AnimationMetaData Init() => this;
    }

    public class AnimationState { public string Code; }

    public class Animator
    {
        public readonly Dictionary<string, AnimationState> Clips = new();
        public AnimationState GetAnimationState(string code) => Clips.GetValueOrDefault(code);
    }

    public class BlockEntityAnimationUtil
    {
        public Animator animator;
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new();
        /// <summary>
        /// Ignores the shape and texture source and makes an animator with no clips, unlike the
        /// game, which builds clips from the shape; StartAnimation fails until Clips is filled.
        /// </summary>
        public void InitializeAnimator(string cacheDictKey, object shape = null, object texSource = null, Vec3f rotationDeg = null) => animator = new Animator();
        public bool StartAnimation(AnimationMetaData meta)
        {
            if (animator?.GetAnimationState(meta.Animation) == null) return false;
            activeAnimationsByAnimCode[meta.Code] = meta;
            return true;
        }
        public void StopAnimation(string code) => activeAnimationsByAnimCode.Remove(code);
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    public class BEBehaviorAnimatable(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
    {
        public BlockEntityAnimationUtil animUtil = new();
    }
}
