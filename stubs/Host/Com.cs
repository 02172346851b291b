// Stand-ins for the host's COM helpers. COM does not run here: no application's object is ever
// running, as Windows answers when the application is not started.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>The running object registered under <paramref name="progId"/>.</summary>
        public static object GetActiveObject(string progId)
            => throw new COMException($"Operation unavailable: {progId} is not running", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Wraps <paramref name="target"/> so that its properties are read through reflection.</summary>
        public static dynamic GetReflectionDynamicWrapper(object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object? result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
