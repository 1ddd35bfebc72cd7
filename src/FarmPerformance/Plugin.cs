using FentetorCore;

namespace FarmPerformance;

public class Plugin : FentetorModule
{
}
