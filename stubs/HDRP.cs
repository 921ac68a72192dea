// Stand-in for the High Definition Render Pipeline's light data: the values are kept, nothing is lit.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public LightUnit lightUnit;
        public float intensity, range;
        public bool affectsVolumetric = true;
    }
}
