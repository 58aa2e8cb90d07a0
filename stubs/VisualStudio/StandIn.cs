// Stand-in objects for Visual Studio's COM interfaces: each answers only the members it is given.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VisualStudio
{
    /// <summary>
    /// Members by name (a property's getter is get_Name); a member's arguments come in an array,
    /// where it may also set out arguments.
    /// </summary>
    public class Members : Dictionary<string, Func<object[], object>>
    {
    }

    public class StandIn : DispatchProxy
    {
        Members _members;

        public static T Create<T>(Members members) where T : class
        {
            T standIn = Create<T, StandIn>();
            ((StandIn)(object)standIn)._members = members;
            return standIn;
        }

        /// <summary>
        /// A member it was not given does nothing and answers the type's default (S_OK for an HRESULT).
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (_members.TryGetValue(targetMethod.Name, out var member))
            {
                return member(args);
            }
            var type = targetMethod.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
