/*
 * Holds a module name, a StringBuilder of code and a control type. The copying constructor shares
 * the same StringBuilder, so text appended through either object appears in both.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
namespace IxriLin.Internal
{
    public class ModuleDefiner
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public ModuleDefiner(Type controlType)
        {
            ModuleName = string.Empty;
            Code = new StringBuilder();
            ControlType = controlType;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public ModuleDefiner(ModuleDefiner mf)
        {
            Code = mf.Code;
            ModuleName = mf.ModuleName;
            ControlType = mf.ControlType;
        }

        public string ModuleName;

        public StringBuilder Code;

        public Type ControlType;
    }
}
