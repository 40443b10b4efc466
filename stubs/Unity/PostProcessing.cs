// Stand-in for the host's post-processing stack: volumes, profiles and effect settings keep their values.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public enum GradingMode { LowDefinitionRange = 1 }

    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public sealed class TextureParameter : ParameterOverride<Texture> { }
    public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter();
        public TextureParameter ldrLut = new TextureParameter();
        public FloatParameter ldrLutContribution = new FloatParameter { value = 1f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;
    }

    public sealed class PostProcessManager
    {
        static PostProcessManager inst;
        public static PostProcessManager instance => inst ?? (inst = new PostProcessManager());

        // A global volume on a new object of that layer, whose profile holds the given settings.
        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            var go = new GameObject("Quick Volume") { layer = layer };
            var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            profile.settings.AddRange(settings);
            var v = go.AddComponent<PostProcessVolume>();
            v.isGlobal = true; v.sharedProfile = profile;
            return v;
        }
    }
}
