using FentetorCore;

namespace FogReducer;

public class Plugin : FentetorModule
{
}
