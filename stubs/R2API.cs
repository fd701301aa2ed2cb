// Stand-in for R2API, the game's modding library, which is not on this machine: its reflection helper.
using System.Reflection;

namespace R2API.Utils
{
    public static class Reflection
    {
        /// <summary>Calls the instance method <paramref name="name"/>, public or not, and returns its result.</summary>
        public static T InvokeMethod<T>(object instance, string name, params object[] args) =>
            (T)instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(instance, args);
    }
}
