/*
 * Settings for the module; it declares no options.
 */
namespace Celeste.Mod.ScuffedHelper
{
	public class ScuffedHelperModuleSettings : EverestModuleSettings
	{ 
    }
}
