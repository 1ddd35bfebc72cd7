using FentetorCore;

namespace PickableLights;

public class Plugin : FentetorModule
{
}
