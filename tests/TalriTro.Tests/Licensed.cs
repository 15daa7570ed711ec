using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// Authorization.SetKey is static: the licence tests must not run beside the others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalriTro.Tests
{
    /// <summary>
    /// Begins behind the licence check: the object is made without its constructor, then the
    /// constructor runs on it, sets every field and is refused by Authorization.ValidateLicense().
    /// </summary>
    internal static class Licensed
    {
        public const string Refusal = "Giấy phép không chính xác";

        public static T Create<T>(params object[] args)
        {
            var instance = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            var ctor = typeof(T).GetConstructors().Single(c => Fits(c.GetParameters(), args));
            var e = Assert.Throws<TargetInvocationException>(() => ctor.Invoke(instance, args));
            Assert.Equal(Refusal, e.InnerException.Message);
            return instance;
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
                return false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null ? parameters[i].ParameterType.IsValueType : !parameters[i].ParameterType.IsInstanceOfType(args[i]))
                    return false;
            }
            return true;
        }
    }
}
