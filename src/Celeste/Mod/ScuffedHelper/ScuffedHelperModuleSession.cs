/*
 * Per-session state for the module; it declares no fields.
 */
namespace Celeste.Mod.ScuffedHelper;

public class ScuffedHelperModuleSession : EverestModuleSession
{
}
