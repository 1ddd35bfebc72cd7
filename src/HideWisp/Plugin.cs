using FentetorCore;

namespace HideWisp;

public class Plugin : FentetorModule
{
}
