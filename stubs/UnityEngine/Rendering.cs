// Plain stand-in for the Unity engine: renderers, canvases, post-processing settings, IMGUI buttons,
// JsonUtility and scene loads. They hold values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Material
    {
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        public Material material { get; set; } = new Material();
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static Color backgroundColor { get; set; } = Color.white;
    }

    public static class GUILayout
    {
        /// <summary>Set by the host: the button text to click in the next draw.</summary>
        public static string Click;

        /// <summary>Read by the host: the button texts drawn, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Both layout calls have empty bodies and arrange nothing.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }

        public static void EndVertical() { }

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        /// <summary>
        /// A click here is not a user event. The button reports true on every draw whose text
        /// equals Click.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
            return text == Click;
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET also writes public properties, which Unity's JsonUtility skips, since it
        /// serializes fields only.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);

        // Fields missing from the text keep their values.
        public static void FromJsonOverwrite(string json, object objectToOverwrite) =>
            JsonConvert.PopulateObject(json, objectToOverwrite);
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;

        // A UI graphic lives on a RectTransform.
        internal override void OnAdded()
        {
            if (GetComponent<RectTransform>() == null)
                gameObject.AddComponent<RectTransform>();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void ClearHandlers() => sceneLoaded = null;

        // A single load destroys every root object not kept across loads and builds the world
        // again; then sceneLoaded is raised.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in StandInLoop.Objects.Where(g => g.transform.parent == null && !g.m_keepOnLoad).ToArray())
                    Object.Destroy(go);
                StandInLoop.SceneBuilder?.Invoke(sceneName);
            }
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
    }

    public sealed class FloatParameter : ParameterOverride<float> { }

    public sealed class BoolParameter : ParameterOverride<bool> { }

    public enum ScreenSpaceReflectionPreset { Lower, Low, Medium, High, Higher, Ultra, Overkill, Custom }

    public sealed class ScreenSpaceReflectionPresetParameter : ParameterOverride<ScreenSpaceReflectionPreset> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter threshold = new FloatParameter { value = 1f };
        public BoolParameter fastMode = new BoolParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter temperature = new FloatParameter();
        public FloatParameter tint = new FloatParameter();
        public FloatParameter postExposure = new FloatParameter();
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter contrast = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter size = new FloatParameter { value = 1f };
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class ScreenSpaceReflections : PostProcessEffectSettings
    {
        public ScreenSpaceReflectionPresetParameter preset = new ScreenSpaceReflectionPresetParameter { value = ScreenSpaceReflectionPreset.Medium };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public PostProcessProfile profile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }

        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode;
    }
}
