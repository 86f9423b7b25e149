/*
 * Stand-in for engine packages whose namespaces the project imports but whose members it does
 * not call: one small type each.
 */
namespace UnityEngine.Serialization
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class FormerlySerializedAsAttribute : System.Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}

namespace Unity.Rendering
{
    public struct RenderBounds
    {
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
    }
}
