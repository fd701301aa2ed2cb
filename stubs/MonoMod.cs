// Stand-in for MonoMod's IL cursor (MonoMod.Cil), which is not on this machine: it edits a method body
// held as a list of Mono.Cecil's real instructions. The game's methods are not here, so no stand-in
// hands a manipulator a method body to run on.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<Instruction> Instrs = new List<Instruction>();
    }

    public class ILCursor
    {
        readonly ILContext context;

        public ILCursor(ILContext context) { this.context = context; }

        public int Index { get; set; }

        /// <summary>Moves before the next run of instructions that the predicates match, in order.</summary>
        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates)
        {
            for (int i = Index; i + predicates.Length <= context.Instrs.Count; i++)
                if (predicates.Select((match, k) => match(context.Instrs[i + k])).All(matched => matched))
                {
                    Index = i;
                    return this;
                }
            throw new KeyNotFoundException("No instructions match.");
        }

        public void Emit(OpCode opcode) => context.Instrs.Insert(Index++, Instruction.Create(opcode));

        /// <summary>Inserts a call of the delegate, which takes the values on the stack and leaves its result.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            var call = Instruction.Create(OpCodes.Nop);
            call.OpCode = OpCodes.Call;
            call.Operand = callback;
            context.Instrs.Insert(Index++, call);
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchStloc(this Instruction instr, int index) => Local(instr, Code.Stloc_0, Code.Stloc_S, Code.Stloc) == index;

        public static bool MatchLdloc(this Instruction instr, int index) => Local(instr, Code.Ldloc_0, Code.Ldloc_S, Code.Ldloc) == index;

        static int Local(Instruction instr, Code first, Code shortForm, Code longForm)
        {
            var code = instr.OpCode.Code;
            if (code >= first && code <= first + 3) return code - first;
            return code == shortForm || code == longForm ? ((VariableDefinition)instr.Operand).Index : -1;
        }
    }
}
