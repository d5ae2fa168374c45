namespace TorreTia.Scripting;

// Internal control-flow signals.
internal enum SignalType { Normal, Return, Halt, Break, Continue, Goto }
