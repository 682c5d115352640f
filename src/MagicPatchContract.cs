/*
 * Computes a SHA-256 fingerprint over a method's IL and over every method in the same module that
 * it calls, and compares it with an expected hex digest. A replacement is applied only when that
 * target still matches. Fingerprint walks the call graph breadth-first and writes each method's
 * header, locals, exception blocks and normalized instructions into one text buffer, then hashes
 * the whole buffer. Matches wraps Fingerprint and turns a mismatch or a read error into a failure
 * message. The helpers render names without compiler-generated counters or short opcode forms, so
 * equivalent recompiled code produces the same text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
namespace InteropFixes
{
    internal static class MagicPatchContract
    {
        /// <summary>
        /// Expected digests are 64-character uppercase hex strings, compared ordinally with the
        /// Fingerprint output.
        /// </summary>
        internal const string ProjectileContract = "17BAA2C31BB6E9DD4DA2F3B85E3726AAB53FD4AC8CD7D9F2835E4EBC91A97538";
        internal const string TeleportContract = "21E126B35A09509ADAEE71DB5440E8B20306EEC82EAB236D25ED38564C200AAF";
        /// <summary>
        /// Returns true with an empty failure only on exact equality. A mismatch reports the
        /// computed digest, and any exception from Fingerprint (existing hooks, size limits, an
        /// unsupported operand) is caught and reported rather than propagated.
        /// </summary>
        internal static bool Matches(MethodInfo method , string expected , out string failure)
        {
            try { string actual = Fingerprint(method); if (string.Equals(actual , expected , StringComparison.Ordinal)) { failure = string.Empty; return true; } failure = "the " + method.Name + " body/helper contract changed (" + actual + "); its original MagicPlugin patch is retained"; }
            catch (Exception exception) { failure = "the " + method.Name + " body/helper contract could not be read (" + exception.Message + "); its original MagicPlugin patch is retained"; }
            return false;
        }
        internal static string Fingerprint(MethodBase root)
        {
            Queue<MethodBase> queue = new Queue<MethodBase>();
            HashSet<MethodBase> seen = new HashSet<MethodBase>();
            StringBuilder builder = new StringBuilder();
            queue.Enqueue(root);
            while (queue.Count != 0)
            {
                MethodBase current = queue.Dequeue();
                // Deduplicates shared or recursive helpers so each method is written once, however
                // many times it is called.
                if (!seen.Add(current)) continue;
                // The check runs after Add, so the walk throws at the 129th distinct method.
                if (seen.Count > 128) throw new InvalidOperationException("Helper graph exceeds its bounded contract scope");
                // If any reachable method already has a Harmony patch, the walk throws, so patched
                // code is never hashed as if it were untouched.
                if (Harmony.GetPatchInfo(current)?.Owners.Count > 0) throw new InvalidOperationException("The replaced method or a reachable helper already has Harmony hooks");
                MethodBody body = current.GetMethodBody() ?? throw new InvalidOperationException("Missing method body");
                builder.Append("METHOD ").Append(MethodName(current)).Append('|').Append(current.IsStatic).Append('|').Append(body.InitLocals).Append('\n');
                foreach (LocalVariableInfo local in body.LocalVariables) builder.Append("LOCAL ").Append(local.LocalIndex).Append(':').Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned).Append('\n');
                List<CodeInstruction> instructions = PatchProcessor.GetOriginalInstructions(current);
                if (instructions.Count > 8192) throw new InvalidOperationException("Method exceeds its bounded contract scope");
                // Label positions count only non-nop instructions, so branch targets stay stable
                // when nops are added or removed. For example, with a nop, then ldarg.0, then a
                // labelled instruction, the label maps to 1.
                Dictionary<Label, int> labelIndices = new Dictionary<Label, int>();
                int emitted = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    foreach (Label label in instruction.labels) labelIndices[label] = emitted;
                    if (instruction.opcode != OpCodes.Nop) emitted++;
                }
                foreach (CodeInstruction instruction in instructions)
                {
                    // Exception block markers are written before the nop skip, so blocks that
                    // start on a nop still count.
                    foreach (ExceptionBlock block in instruction.blocks) builder.Append("EH ").Append(block.blockType).Append(':').Append(block.catchType == null ? string.Empty : TypeName(block.catchType)).Append('\n');
                    if (instruction.opcode == OpCodes.Nop) continue;
                    string opcode = instruction.opcode.Name;
                    object operand = instruction.operand;
                    NormalizeShortForms(ref opcode , ref operand);
                    builder.Append(opcode).Append('|');
                    switch (operand)
                    {
                        case null: break;
                        // Calls into the root's module are queued so their helpers' bodies join
                        // the hash. Calls into other modules contribute only their signature.
                        case MethodBase target: builder.Append(MethodName(target)); if (target.Module == root.Module) queue.Enqueue(target); break;
                        case FieldInfo field: builder.Append(TypeName(field.DeclaringType)).Append("::").Append(GeneratedName(field.Name)).Append(':').Append(TypeName(field.FieldType)).Append(':').Append(field.IsStatic); break;
                        case Type type: builder.Append(TypeName(type)); break;
                        case Label label: builder.Append('@').Append(labelIndices[label]); break;
                        case Label[] labels: foreach (Label label in labels) builder.Append('@').Append(labelIndices[label]).Append(','); break;
                        case LocalVariableInfo local: builder.Append(local.LocalIndex); break;
                        // The length prefix keeps a string that contains separators or newlines
                        // from colliding with other operand text.
                        case string text: builder.Append(text.Length).Append(':').Append(text); break;
                        // Floats are written as raw bit patterns, so culture, negative zero and
                        // NaN payloads are preserved exactly. For example, 1.0f becomes 3F800000.
                        case float number: builder.Append(BitConverter.ToInt32(BitConverter.GetBytes(number), 0).ToString("X8", CultureInfo.InvariantCulture)); break;
                        case double number: builder.Append(BitConverter.DoubleToInt64Bits(number).ToString("X16", CultureInfo.InvariantCulture)); break;
                        // Remaining integer operands use invariant formatting. This makes an sbyte
                        // 5 from ldc.i4.s print the same as an int 5.
                        case IFormattable number: builder.Append(number.ToString(null, CultureInfo.InvariantCulture)); break;
                        // An unknown operand kind fails the contract instead of being hashed with
                        // an incomplete rendering.
                        default: throw new InvalidOperationException("Unsupported IL operand " + operand.GetType().FullName);
                    }
                    builder.Append('\n');
                }
            }
            using SHA256 crypto = SHA256.Create();
            // The digest bytes are rendered as uppercase hex with the dashes removed, matching the
            // form of the expected constants.
            return BitConverter.ToString(crypto.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", string.Empty);
        }
        /// <summary>
        /// Builds a signature such as Type::Name&lt;args&gt;(params)-&gt;return. Constructors use
        /// "ctor" in place of a return type.
        /// </summary>
        private static string MethodName(MethodBase method)
        {
            string parameters = string.Join("," , method.GetParameters().Select(parameter => TypeName(parameter.ParameterType)));
            string generics = method.IsGenericMethod ? "<" + string.Join("," , method.GetGenericArguments().Select(TypeName)) + ">" : string.Empty;
            string returnType = method is MethodInfo calledMethod ? TypeName(calledMethod.ReturnType) : "ctor";
            return TypeName(method.DeclaringType) + "::" + GeneratedName(method.Name) + generics + "(" + parameters + ")->" + returnType;
        }
        private static string TypeName(Type type)
        {
            // Generic parameters are rendered by position, with ! for type-level and !! for
            // method-level parameters, so they don't depend on their declared names.
            if (type.IsGenericParameter) return (type.DeclaringMethod == null ? "!" : "!!") + type.GenericParameterPosition;
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // The rank is rendered as commas, so a two-dimensional array becomes "[,]".
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" + new string(',' , type.GetArrayRank() - 1) + "]";
            if (type.IsGenericType) return GeneratedName(type.GetGenericTypeDefinition().FullName) + "<" + string.Join("," , type.GetGenericArguments().Select(TypeName)) + ">";
            return GeneratedName(type.FullName ?? type.Name);
        }
        private static string GeneratedName(string value)
        {
            // Replaces the numeric counters in closure class, anonymous type and cached-lambda
            // names with "*". For example, "<>c__DisplayClass3_0" becomes "<>c__DisplayClass*" and
            // "b__12_4" becomes "b__*_4", which keeps the second number.
            value = Regex.Replace(value , @"(<>c__DisplayClass)\d+_\d+" , "$1*" , RegexOptions.CultureInvariant);
            value = Regex.Replace(value , @"(<>f__AnonymousType)\d+" , "$1*" , RegexOptions.CultureInvariant);
            return Regex.Replace(value , @"(<>9__|b__)\d+_(\d+)" , "$1*_$2" , RegexOptions.CultureInvariant);
        }
        private static void NormalizeShortForms(ref string opcode , ref object operand)
        {
            // Rewrites forms like ldloc.2 to ldloc with operand 2. Forms like ldarg.s fail the
            // parse and reach the suffix trim at the end instead.
            string[] names = { "ldarg." , "ldloc." , "stloc." };
            for (int i = 0; i < names.Length; i++) { string prefix = names[i]; if (opcode.StartsWith(prefix , StringComparison.Ordinal) && int.TryParse(opcode.Substring(prefix.Length) , out int index)) { opcode = prefix.TrimEnd('.'); operand = index; return; } }
            if (opcode.StartsWith("ldc.i4." , StringComparison.Ordinal))
            {
                string suffix = opcode.Substring("ldc.i4.".Length);
                // ldc.i4.m1 becomes ldc.i4 with -1, and ldc.i4.3 becomes ldc.i4 with 3. ldc.i4.s
                // falls through with its own operand.
                if (suffix == "m1" || int.TryParse(suffix , out int _)) { opcode = "ldc.i4"; operand = suffix == "m1" ? -1 : int.Parse(suffix , CultureInfo.InvariantCulture); return; }
            }
            // Dropping ".s" makes short and long branch and load encodings produce the same text.
            if (opcode.EndsWith(".s" , StringComparison.Ordinal)) opcode = opcode.Substring(0 , opcode.Length - 2);
        }
    }
}
