// Stand-in for the Unity host: the attributes src/ puts on its members. They carry no behaviour here.
using System;

namespace Unity.Burst
{
    public sealed class BurstCompileAttribute : Attribute
    {
        public bool DisableDirectCall { get; set; }
    }

    public sealed class NoAliasAttribute : Attribute { }
}

namespace Unity.Collections
{
    public sealed class ReadOnlyAttribute : Attribute { }
}

namespace Unity.Scripting.LifecycleManagement
{
    public sealed class NoAutoStaticsCleanupAttribute : Attribute { }
}

namespace AOT
{
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
