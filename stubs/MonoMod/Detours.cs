// Stand-in for the host's run-time detour library (MonoMod.RuntimeDetour): Hook and ILHook, done
// with Harmony. A Hook is a Harmony prefix that runs the chain of hook delegates of a method, the
// newest outermost; the innermost orig runs the original body without virtual dispatch. The IL
// manipulators of a method all run, in order, on one ILContext read afresh with Mono.Cecil from
// this assembly, and the result is applied with one Harmony transpiler.
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;
using OperandType = System.Reflection.Emit.OperandType;

namespace MonoMod.RuntimeDetour {
    public class Hook : IDisposable {
        private readonly MethodBase method;
        private Delegate hook;

        public Hook(MethodBase method, Delegate hook) {
            this.method = method;
            this.hook = hook;
            Detours.AddHook(method, hook);
        }

        public void Dispose() {
            if (hook == null) return;
            Detours.RemoveHook(method, hook);
            hook = null;
        }
    }

    public class ILHook : IDisposable {
        private readonly MethodBase method;
        private ILContext.Manipulator manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            this.method = method;
            this.manipulator = manipulator;
            Detours.AddManipulator(method, manipulator);
        }

        public void Dispose() {
            if (manipulator == null) return;
            Detours.RemoveManipulator(method, manipulator);
            manipulator = null;
        }
    }

    internal static class Detours {
        private class State {
            public readonly List<Delegate> Hooks = new();
            public readonly List<ILContext.Manipulator> Manipulators = new();
            public readonly List<Delegate> Origs = new();
            public Func<object, object[], object> Invoker;
            public bool Prefixed, Transpiled;
        }

        private static readonly Harmony harmony = new("host.stand-in.detours");
        private static readonly Dictionary<MethodBase, State> states = new();
        private static readonly HarmonyMethod prefix = new(typeof(Detours).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
        private static readonly HarmonyMethod voidPrefix = new(typeof(Detours).GetMethod(nameof(VoidPrefix), BindingFlags.Static | BindingFlags.NonPublic));
        private static readonly HarmonyMethod transpiler = new(typeof(Detours).GetMethod(nameof(Transpiler), BindingFlags.Static | BindingFlags.NonPublic));
        [ThreadStatic] private static MethodBase bypass;

        private static State Get(MethodBase method) =>
            states.TryGetValue(method, out State state) ? state : states[method] = new State();

        /// <summary>Adds or removes a hook by name on a type, for the generated On.* events.</summary>
        internal static void On(Type type, string name, Delegate hook, bool add) {
            MethodBase method = Find(type, name);
            if (add) AddHook(method, hook);
            else RemoveHook(method, hook);
        }

        internal static void IL(Type type, string name, ILContext.Manipulator manipulator, bool add) {
            MethodBase method = Find(type, name);
            if (add) AddManipulator(method, manipulator);
            else RemoveManipulator(method, manipulator);
        }

        /// <summary>The method by name; of overloads, the instance one with the fewest parameters.</summary>
        private static MethodBase Find(Type type, string name) =>
            type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == name).OrderBy(m => m.IsStatic).ThenBy(m => m.GetParameters().Length).First();

        internal static void AddHook(MethodBase method, Delegate hook) {
            if (hook == null) return;
            State state = Get(method);
            state.Hooks.Add(hook);
            state.Origs.Clear();
            if (state.Prefixed) return;
            state.Prefixed = true;
            harmony.Patch(method, prefix: PrefixOf(method));
        }

        internal static void RemoveHook(MethodBase method, Delegate hook) {
            State state = Get(method);
            int at = state.Hooks.FindLastIndex(h => h.Equals(hook));
            if (at < 0) return;
            state.Hooks.RemoveAt(at);
            state.Origs.Clear();
            if (state.Hooks.Count > 0) return;
            state.Prefixed = false;
            harmony.Unpatch(method, PrefixOf(method).method);
        }

        internal static void AddManipulator(MethodBase method, ILContext.Manipulator manipulator) {
            if (manipulator == null) return;
            Get(method).Manipulators.Add(manipulator);
            Reapply(method);
        }

        internal static void RemoveManipulator(MethodBase method, ILContext.Manipulator manipulator) {
            State state = Get(method);
            int at = state.Manipulators.FindLastIndex(m => m.Equals(manipulator));
            if (at < 0) return;
            state.Manipulators.RemoveAt(at);
            Reapply(method);
        }

        private static void Reapply(MethodBase method) {
            State state = Get(method);
            if (state.Transpiled) harmony.Unpatch(method, transpiler.method);
            state.Transpiled = state.Manipulators.Count > 0;
            if (state.Transpiled) harmony.Patch(method, transpiler: transpiler);
        }

        private static HarmonyMethod PrefixOf(MethodBase method) => ((MethodInfo) method).ReturnType == typeof(void) ? voidPrefix : prefix;

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args) {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result) {
            if (bypass == __originalMethod) {
                bypass = null;
                return true;
            }
            if (!states.TryGetValue(__originalMethod, out State state) || state.Hooks.Count == 0) return true;
            __result = Call(__originalMethod, state, state.Hooks.Count - 1, __instance, __args);
            return false;
        }

        private static object Call(MethodBase method, State state, int level, object instance, object[] args) {
            if (level < 0) {
                state.Invoker ??= Invoker((MethodInfo) method);
                bypass = method;
                return state.Invoker(instance, args);
            }
            Delegate hook = state.Hooks[level];
            while (state.Origs.Count <= level) state.Origs.Add(null);
            Delegate orig = state.Origs[level] ??= Orig(hook.Method.GetParameters()[0].ParameterType, method, state, level - 1);
            object[] full = method.IsStatic ? [orig, ..args] : [orig, instance, ..args];
            try {
                return hook.DynamicInvoke(full);
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
                throw;
            }
        }

        /// <summary>An orig delegate of the hook's own type that goes one step further in.</summary>
        private static Delegate Orig(Type type, MethodBase method, State state, int level) {
            ParameterExpression[] parameters = type.GetMethod("Invoke")!.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            int skip = method.IsStatic ? 0 : 1;
            Expression call = Expression.Call(typeof(Detours).GetMethod(nameof(Call), BindingFlags.Static | BindingFlags.NonPublic)!,
                Expression.Constant(method, typeof(MethodBase)), Expression.Constant(state), Expression.Constant(level),
                skip == 1 ? Expression.Convert(parameters[0], typeof(object)) : Expression.Constant(null),
                Expression.NewArrayInit(typeof(object), parameters.Skip(skip).Select(p => Expression.Convert(p, typeof(object)))));
            Type returns = type.GetMethod("Invoke")!.ReturnType;
            Expression body = returns == typeof(void) ? call : Expression.Convert(call, returns);
            return Expression.Lambda(type, body, parameters).Compile();
        }

        /// <summary>Calls a method's body directly, with no virtual dispatch.</summary>
        private static Func<object, object[], object> Invoker(MethodInfo method) {
            DynamicMethod dm = new("orig_" + method.Name, typeof(object), [typeof(object), typeof(object[])], method.DeclaringType!, true);
            ILGenerator il = dm.GetILGenerator();
            if (!method.IsStatic) {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(method.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, method.DeclaringType);
            }
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++) {
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Unbox_Any, parameters[i].ParameterType);
            }
            il.Emit(OpCodes.Call, method);
            if (method.ReturnType == typeof(void)) il.Emit(OpCodes.Ldnull);
            else if (method.ReturnType.IsValueType) il.Emit(OpCodes.Box, method.ReturnType);
            il.Emit(OpCodes.Ret);
            return dm.CreateDelegate<Func<object, object[], object>>();
        }

        private static readonly Dictionary<short, OpCode> opCodes = typeof(OpCodes).GetFields().Select(f => (OpCode) f.GetValue(null)!).ToDictionary(o => o.Value);
        private static readonly MethodInfo callClosure = typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure))!;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) {
            Dictionary<int, LocalBuilder> locals = instructions.Select(i => i.operand).OfType<LocalBuilder>().DistinctBy(l => l.LocalIndex).ToDictionary(l => l.LocalIndex);
            // The IL is read from the assembly file at the module's Location, so a method from an
            // assembly with no file behind it cannot be edited here, whereas MonoMod reads the IL
            // from the loaded method.
            ModuleDefinition module = ModuleDefinition.ReadModule(original.Module.Assembly.Location);
            MethodDefinition definition = (MethodDefinition) module.LookupToken(original.MetadataToken);
            // Any method with try, catch or finally blocks is refused here, although MonoMod's IL
            // hooks do edit such methods.
            if (definition.Body.HasExceptionHandlers) throw new NotSupportedException("IL hooks on methods with exception handlers: " + original);
            ILContext context = new(definition);
            foreach (ILContext.Manipulator manipulator in Get(original).Manipulators.ToList()) manipulator(context);

            Dictionary<ILLabel, Label> labels = new();
            Label LabelOf(ILLabel label) => labels.TryGetValue(label, out Label l) ? l : labels[label] = generator.DefineLabel();
            List<CodeInstruction> result = new();
            foreach (Instruction instr in context.Instrs) {
                OpCode opCode = opCodes[instr.OpCode.Value];
                object operand = instr.Operand;
                switch (operand) {
                    case ILLabel label:
                        if (opCode.OperandType == OperandType.ShortInlineBrTarget) opCode = opCodes.Values.First(o => o.Name == opCode.Name![..^2]);
                        operand = LabelOf(label);
                        break;
                    case ILLabel[] targets: operand = targets.Select(LabelOf).ToArray(); break;
                    case MethodReference m: operand = original.Module.ResolveMethod(m.MetadataToken.ToInt32()); break;
                    case FieldReference f: operand = original.Module.ResolveField(f.MetadataToken.ToInt32()); break;
                    case TypeReference t: operand = original.Module.ResolveType(t.MetadataToken.ToInt32()); break;
                    case VariableDefinition v:
                        if (v.Index < 4 && (opCode == OpCodes.Ldloc || opCode == OpCodes.Ldloc_S || opCode == OpCodes.Stloc || opCode == OpCodes.Stloc_S)) {
                            bool load = opCode == OpCodes.Ldloc || opCode == OpCodes.Ldloc_S;
                            opCode = opCodes[(short) ((load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0).Value + v.Index)];
                            operand = null;
                        } else {
                            operand = locals[v.Index];
                        }
                        break;
                    case ParameterDefinition p:
                        int index = p.Index + (original.IsStatic ? 0 : 1);
                        operand = opCode.OperandType == OperandType.ShortInlineVar ? (byte) index : (short) index;
                        break;
                    case Delegate closure:
                        result.Add((CodeInstruction) callClosure.MakeGenericMethod(closure.GetType()).Invoke(null, [closure])!);
                        continue;
                }
                result.Add(new CodeInstruction(opCode, operand));
            }
            foreach ((ILLabel label, Label target) in labels)
                result[context.Instrs.IndexOf(label.Target)].labels.Add(target);
            return result;
        }
    }
}

namespace MonoMod.Utils {
    public static class Extensions {
        /// <summary>The MoveNext of an iterator method's compiler-made state machine.</summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<System.Runtime.CompilerServices.StateMachineAttribute>()?.StateMachineType
                .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    }
}
