// Stand-in for Unity's engine: RenderSettings, the scene's fog and ambient light.
namespace UnityEngine
{
    public static class RenderSettings
    {
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }
}
