// Stand-in for the host's IL editing library (MonoMod.Cil, on Mono.Cecil), the best-fit cursor
// search the host adds (Celeste.Mod.Helpers) and mod interop (MonoMod.ModInterop).
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Cil;

namespace MonoMod.Cil {
    public enum MoveType { Before, AfterLabel, After }

    public class ILLabel {
        public Instruction Target;
    }

    /// <summary>A method body being edited; branch operands are ILLabels.</summary>
    public class ILContext {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public ModuleDefinition Module => Method.Module;
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;
        internal readonly List<ILLabel> Labels = new();

        public ILContext(MethodDefinition method) {
            Method = method;
            Dictionary<Instruction, ILLabel> byTarget = new();
            ILLabel LabelOf(Instruction target) {
                if (byTarget.TryGetValue(target, out ILLabel label)) return label;
                Labels.Add(label = new ILLabel { Target = target });
                return byTarget[target] = label;
            }
            foreach (Instruction instr in Instrs)
                instr.Operand = instr.Operand switch {
                    Instruction target => LabelOf(target),
                    Instruction[] targets => targets.Select(LabelOf).ToArray(),
                    _ => instr.Operand
                };
        }

        public ILLabel DefineLabel() {
            ILLabel label = new();
            Labels.Add(label);
            return label;
        }
    }

    public class ILCursor {
        public ILContext Context { get; }
        private int index;
        /// <summary>Labels that move onto the next instruction emitted here.</summary>
        private List<ILLabel> afterLabels;

        public ILCursor(ILContext context) { Context = context; }

        public Collection<Instruction> Instrs => Context.Instrs;
        public Instruction Next => index < Instrs.Count ? Instrs[index] : null;

        public int Index {
            get => index;
            set {
                index = value;
                afterLabels = null;
            }
        }

        public ILLabel DefineLabel() => Context.DefineLabel();

        /// <summary>Points the label here; what is emitted next becomes its target.</summary>
        public ILCursor MarkLabel(ILLabel label) {
            label.Target = Next;
            (afterLabels ??= []).Add(label);
            return this;
        }

        internal void Goto(int first, int last, MoveType moveType) {
            Index = moveType == MoveType.After ? last + 1 : first;
            if (moveType == MoveType.AfterLabel) afterLabels = Context.Labels.Where(l => l.Target == Next && Next != null).ToList();
        }

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opCode, object operand = null) {
            Instruction instr = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            Instrs.Insert(index, instr);
            foreach (ILLabel label in afterLabels ?? []) label.Target = instr;
            afterLabels = null;
            index++;
            return this;
        }

        public ILCursor EmitLdarg0() => Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        public ILCursor EmitLdloc(int local) => Emit(Mono.Cecil.Cil.OpCodes.Ldloc, Context.Body.Variables[local]);
        public ILCursor EmitLdfld(FieldReference field) => Emit(Mono.Cecil.Cil.OpCodes.Ldfld, field);
        public ILCursor EmitBr(ILLabel label) => Emit(Mono.Cecil.Cil.OpCodes.Br, label);
        public ILCursor EmitBrfalse(ILLabel label) => Emit(Mono.Cecil.Cil.OpCodes.Brfalse, label);

        /// <summary>A call of the delegate: its parameters come off the stack, its result goes on.</summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate => Emit(Mono.Cecil.Cil.OpCodes.Call, callback);
    }

    public static class ILPatternMatchingExt {
        internal static bool Is(this TypeReference reference, Type type) {
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return reference is GenericInstanceType generic && generic.ElementType.Is(type.GetGenericTypeDefinition())
                    && generic.GenericArguments.Zip(type.GetGenericArguments()).All(p => p.First.Is(p.Second));
            return reference.FullName.Replace('/', '+') == type.FullName;
        }

        private static bool Member<T>(Instruction instr, Mono.Cecil.Cil.OpCode opCode, string name) =>
            instr.OpCode == opCode && instr.Operand is MemberReference m && m.Name == name && m.DeclaringType.Is(typeof(T));

        public static bool MatchCall<T>(this Instruction instr, string name) => Member<T>(instr, Mono.Cecil.Cil.OpCodes.Call, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => Member<T>(instr, Mono.Cecil.Cil.OpCodes.Callvirt, name);
        public static bool MatchNewobj<T>(this Instruction instr, string name) => Member<T>(instr, Mono.Cecil.Cil.OpCodes.Newobj, name);
        public static bool MatchLdfld<T>(this Instruction instr, string name) => Member<T>(instr, Mono.Cecil.Cil.OpCodes.Ldfld, name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => Member<T>(instr, Mono.Cecil.Cil.OpCodes.Stfld, name);

        public static bool MatchLdfld(this Instruction instr, out FieldReference field) {
            field = instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldfld ? instr.Operand as FieldReference : null;
            return field != null;
        }

        public static bool MatchIsinst<T>(this Instruction instr) =>
            instr.OpCode == Mono.Cecil.Cil.OpCodes.Isinst && ((TypeReference) instr.Operand).Is(typeof(T));

        public static bool MatchLdarg0(this Instruction instr) => instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldarg_0;
        public static bool MatchLdnull(this Instruction instr) => instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldnull;
        public static bool MatchConvR4(this Instruction instr) => instr.OpCode == Mono.Cecil.Cil.OpCodes.Conv_R4;
        public static bool MatchDiv(this Instruction instr) => instr.OpCode == Mono.Cecil.Cil.OpCodes.Div;
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldstr && (string) instr.Operand == value;

        public static bool MatchLdcR4(this Instruction instr, out float value) {
            value = instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldc_R4 ? (float) instr.Operand : 0f;
            return instr.OpCode == Mono.Cecil.Cil.OpCodes.Ldc_R4;
        }

        public static bool MatchLdcR4(this Instruction instr, float value) => instr.MatchLdcR4(out float v) && v == value;

        public static bool MatchLdcI4(this Instruction instr, int value) {
            Mono.Cecil.Cil.OpCode op = instr.OpCode;
            if (op == Mono.Cecil.Cil.OpCodes.Ldc_I4) return (int) instr.Operand == value;
            if (op == Mono.Cecil.Cil.OpCodes.Ldc_I4_S) return (sbyte) instr.Operand == value;
            if (op == Mono.Cecil.Cil.OpCodes.Ldc_I4_M1) return value == -1;
            return op.Value >= Mono.Cecil.Cil.OpCodes.Ldc_I4_0.Value && op.Value <= Mono.Cecil.Cil.OpCodes.Ldc_I4_8.Value
                && op.Value - Mono.Cecil.Cil.OpCodes.Ldc_I4_0.Value == value;
        }

        public static bool MatchLdloc(this Instruction instr, out int local) {
            Mono.Cecil.Cil.OpCode op = instr.OpCode;
            local = -1;
            if (op == Mono.Cecil.Cil.OpCodes.Ldloc || op == Mono.Cecil.Cil.OpCodes.Ldloc_S) local = ((VariableDefinition) instr.Operand).Index;
            else if (op.Value >= Mono.Cecil.Cil.OpCodes.Ldloc_0.Value && op.Value <= Mono.Cecil.Cil.OpCodes.Ldloc_3.Value) local = op.Value - Mono.Cecil.Cil.OpCodes.Ldloc_0.Value;
            return local >= 0;
        }

        public static bool MatchLdloc1(this Instruction instr) => instr.MatchLdloc(out int local) && local == 1;

        public static bool MatchBr(this Instruction instr, out ILLabel label) =>
            Branch(instr, Mono.Cecil.Cil.OpCodes.Br, Mono.Cecil.Cil.OpCodes.Br_S, out label);

        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) =>
            Branch(instr, Mono.Cecil.Cil.OpCodes.Brfalse, Mono.Cecil.Cil.OpCodes.Brfalse_S, out label);

        private static bool Branch(Instruction instr, Mono.Cecil.Cil.OpCode longForm, Mono.Cecil.Cil.OpCode shortForm, out ILLabel label) {
            label = instr.OpCode == longForm || instr.OpCode == shortForm ? instr.Operand as ILLabel : null;
            return label != null;
        }
    }
}

namespace Celeste.Mod.Helpers {
    public static class ILCursorExtensions {
        /// <summary>
        /// Finds the place, from the cursor on, where the first predicate matches and each next one
        /// matches at most 16 instructions after the one before, with the smallest span (ties to
        /// the nearest), and moves there.
        /// </summary>
        public static bool TryGotoNextBestFit(this ILCursor cursor, MoveType moveType, params Func<Instruction, bool>[] predicates) {
            Collection<Instruction> instrs = cursor.Instrs;
            int bestFirst = -1, bestLast = -1;
            for (int first = cursor.Index; first < instrs.Count; first++) {
                if (!predicates[0](instrs[first])) continue;
                int at = first;
                for (int p = 1; p < predicates.Length && at >= 0; p++) {
                    int next = -1;
                    for (int i = at + 1; i <= at + 16 && i < instrs.Count; i++)
                        if (predicates[p](instrs[i])) { next = i; break; }
                    at = next;
                }
                if (at >= 0 && (bestFirst < 0 || at - first < bestLast - bestFirst)) {
                    bestFirst = first;
                    bestLast = at;
                }
            }
            if (bestFirst < 0) return false;
            // Run the predicates once more on the chosen place, so what they capture is its own.
            for (int p = 0, i = bestFirst; p < predicates.Length; p++)
                while (!predicates[p](instrs[i++])) { }
            cursor.Goto(bestFirst, bestLast, moveType);
            return true;
        }
    }
}

namespace MonoMod.ModInterop {
    [AttributeUsage(AttributeTargets.Class)]
    public class ModImportName(string name) : Attribute {
        public readonly string Name = name;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportName(string name) : Attribute {
        public readonly string Name = name;
    }

    public static class ModInteropManager {
        private static readonly Dictionary<string, Type> exports = new();

        /// <summary>Registers a [ModExportName] class, or fills a [ModImportName] class's delegate fields from its export.</summary>
        public static void ModInterop(this Type type) {
            if (type.GetCustomAttribute<ModExportName>() is ModExportName export) exports[export.Name] = type;
            // In this stub an import is filled only from an export registered before it, and an
            // import registered earlier is never filled when its export comes later. MonoMod's
            // ModInteropManager keeps the import fields it has seen and fills them again on each
            // later ModInterop call, so registration order matters less there.
            if (type.GetCustomAttribute<ModImportName>() is not ModImportName import || !exports.TryGetValue(import.Name, out Type from)) return;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType))) {
                MethodInfo method = from.GetMethod(field.Name, BindingFlags.Public | BindingFlags.Static);
                if (method != null) field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            }
        }
    }
}
