// Stand-in for MonoMod, which is not served here: DynData, ILContext, ILCursor and the Match*
// calls that ScuffedHelper makes, and the endpoint that applies IL manipulators at run time
// through a Harmony transpiler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace MonoMod.Utils
{
    /// <summary>
    /// Reads and writes fields and properties of TTarget by name, private and static ones too;
    /// a name that TTarget lacks is kept as an extra value of that object.
    /// </summary>
    public class DynData<TTarget> where TTarget : class
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> extras = new();
        private readonly TTarget target;

        public DynData(TTarget target)
        {
            this.target = target;
        }

        public object this[string name]
        {
            get
            {
                FieldInfo field = typeof(TTarget).GetField(name, All);
                if (field != null)
                    return field.GetValue(target);
                PropertyInfo property = typeof(TTarget).GetProperty(name, All);
                if (property != null)
                    return property.GetValue(target);
                return extras.TryGetValue(target, out Dictionary<string, object> values) && values.TryGetValue(name, out object value) ? value : null;
            }
            set
            {
                FieldInfo field = typeof(TTarget).GetField(name, All);
                PropertyInfo property = typeof(TTarget).GetProperty(name, All);
                if (field != null)
                    field.SetValue(target, value);
                else if (property != null)
                    property.SetValue(target, value);
                else
                    extras.GetOrCreateValue(target)[name] = value;
            }
        }

        public T Get<T>(string name) => (T)this[name];
    }
}

namespace MonoMod.Cil
{
    /// <summary>
    /// A method body as a list of Cecil instructions whose operands are reflection objects.
    /// </summary>
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<Instruction> Instrs;

        public ILContext(List<Instruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public enum MoveType
    {
        Before,
        AfterLabel,
        After
    }

    public class ILCursor
    {
        private readonly ILContext context;
        public int Index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                int matched = 0;
                while (matched < predicates.Length && predicates[matched](instrs[i + matched]))
                    matched++;
                if (matched == predicates.Length)
                {
                    // AfterLabel acts as Before in this stub. Labels stay on the matched
                    // instruction, so jumps to it skip code emitted here, while in MonoMod
                    // AfterLabel moves such jumps onto the emitted code.
                    Index = moveType == MoveType.After ? i + matched : i;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode, object operand = null)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            context.Instrs.Insert(Index++, instr);
            return this;
        }

        /// <summary>
        /// Emits a call of the delegate: its arguments are taken from the stack, its result pushed.
        /// </summary>
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, callback);
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

        public static bool MatchLdsfld(this Instruction instr, FieldInfo field) => instr.OpCode == OpCodes.Ldsfld && Equals(instr.Operand, field);

        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Callvirt && IsMethod(instr.Operand, typeof(T), name);

        public static bool MatchLdftn(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Ldftn && IsMethod(instr.Operand, type, name);

        private static bool IsMethod(object operand, Type type, string name) => operand is MethodBase method && method.DeclaringType == type && method.Name == name;
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    using SRE = System.Reflection.Emit;

    /// <summary>
    /// Applies the IL manipulators added for a method: Harmony hands the method's instructions to a
    /// transpiler, which runs every manipulator on them in the order they were added.
    /// </summary>
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.HookGen.StandIn");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new();
        private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (OpCode)field.GetValue(null)).ToDictionary(opcode => opcode.Value);
        private static readonly Dictionary<short, SRE.OpCode> reflectionOpCodes = typeof(SRE.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (SRE.OpCode)field.GetValue(null)).ToDictionary(opcode => opcode.Value);
        private static readonly MethodInfo callClosure = typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure));

        public static void Modify(MethodBase method, Delegate callback)
        {
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list))
                manipulators[method] = list = new List<ILContext.Manipulator>();
            list.Add((ILContext.Manipulator)callback);
            Repatch(method);
        }

        public static void Unmodify(MethodBase method, Delegate callback)
        {
            if (manipulators.TryGetValue(method, out List<ILContext.Manipulator> list) && list.Remove((ILContext.Manipulator)callback))
                Repatch(method);
        }

        private static void Repatch(MethodBase method)
        {
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if (manipulators[method].Count > 0)
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            Dictionary<Instruction, CodeInstruction> originals = new();
            ILContext context = new ILContext(instructions.Select(code =>
            {
                Instruction instr = Instruction.Create(OpCodes.Nop);
                instr.OpCode = cecilOpCodes[code.opcode.Value];
                instr.Operand = code.operand;
                originals[instr] = code;
                return instr;
            }).ToList());
            foreach (ILContext.Manipulator manipulator in manipulators[original].ToList())
                manipulator(context);
            return context.Instrs.Select(instr =>
            {
                if (instr.Operand is Delegate callback)
                    return (CodeInstruction)callClosure.MakeGenericMethod(callback.GetType()).Invoke(null, new object[] { callback });
                // An original instruction keeps its labels and exception blocks.
                CodeInstruction code = originals.TryGetValue(instr, out CodeInstruction old) ? old : new CodeInstruction(SRE.OpCodes.Nop);
                code.opcode = reflectionOpCodes[instr.OpCode.Value];
                code.operand = instr.Operand;
                return code;
            }).ToList();
        }
    }
}

namespace MonoMod.ModInterop
{
    /// <summary>Stand-in: the mod only imports this namespace.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportNameAttribute : Attribute
    {
        /// <summary>
        /// The name is discarded in this stub, while MonoMod's attribute keeps it for exporting the
        /// type's methods through ModInterop.
        /// </summary>
        public ModExportNameAttribute(string name)
        {
        }
    }
}
