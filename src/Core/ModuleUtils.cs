/*
 * Reads the current value of a named field from a part module by reflection. The module comes
 * either from a lookup by name on a part or directly from the caller. Both overloads return null
 * when the module lookup yields null or the field has no FieldInfo.
 */
using System;
using System.Reflection;

namespace SyveTo.Core
{
    class ModuleUtils
    {
        public static object GetFieldValue(Part part, String moduleName, String fieldName)
        {
            object obj = null;
            PartModule pm = part.Modules[moduleName];
            if (pm != null)
            {
                FieldInfo ftemp = pm.Fields[fieldName].FieldInfo;
                if (ftemp != null)
                {
                    // GetValue reads the field from this module instance, so the result reflects
                    // its live state.
                    obj = ftemp.GetValue(pm);
                }
            }
            return obj;
        }

        public static object GetFieldValue(PartModule module, String fieldName)
        {
            object obj = null;
            FieldInfo ftemp = module.Fields[fieldName].FieldInfo;
            if (ftemp != null)
            {
                obj = ftemp.GetValue(module);
            }
            return obj;
        }
    }
}
