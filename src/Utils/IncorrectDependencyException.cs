/*
 * Thrown by the module load when a loaded module is not on the allow-list, carrying the message it
 * was given.
 */
namespace Celeste.Mod.WhereAmI.Utils;

public class IncorrectDependencyException(string message) : Exception(message);
