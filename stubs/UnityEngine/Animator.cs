// Stand-in for the engine's Animator, RuntimeAnimatorController, AnimationClip and AnimatorStateInfo.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
        public int fullPathHash { get; internal set; }
    }

    // One layer, one state per clip; the loop advances the current clip by dt * speed / length.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        private AnimationClip clip;
        private float normalizedTime;

        /// <summary>
        /// Not Unity's hash function, so values differ from those the engine gives for the same
        /// name.
        /// </summary>
        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char c in name)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        // Without a controller the engine only warns and plays nothing.
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (runtimeAnimatorController == null)
            {
                Debug.LogWarning("Animator is not playing an AnimatorController");
                return;
            }
            foreach (AnimationClip state in runtimeAnimatorController.animationClips)
            {
                if (StringToHash(state.name) == stateNameHash)
                {
                    clip = state;
                    this.normalizedTime = normalizedTime;
                }
            }
        }

        public void Update(float deltaTime)
        {
            if (clip == null && runtimeAnimatorController != null && runtimeAnimatorController.animationClips.Length > 0)
            {
                clip = runtimeAnimatorController.animationClips[0];
            }
            if (clip != null && clip.length > 0)
            {
                normalizedTime += deltaTime * speed / clip.length;
            }
        }

        public bool IsInTransition(int layerIndex)
        {
            // Always false here, while Unity returns true during a transition on the layer.
            return false;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimatorStateInfo info = new AnimatorStateInfo();
            info.normalizedTime = normalizedTime;
            // Hashes the clip name alone, not the layer-qualified state path that Unity hashes.
            info.fullPathHash = clip == null ? 0 : StringToHash(clip.name);
            return info;
        }
    }
}
