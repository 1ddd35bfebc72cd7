using FentetorCore;

namespace LagMeter;

public class Plugin : FentetorModule
{
}
