/*
 * Per-save data for the module; it declares no fields.
 */
namespace Celeste.Mod.ScuffedHelper;

public class ScuffedHelperModuleSaveData : EverestModuleSaveData
{
}
