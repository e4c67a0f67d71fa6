// Stand-in for the robot host's SDK (BR.Core.Attributes): the attributes by which the host shows
// and joins an activity. Each keeps what it is given.
namespace BR.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class ScreenNameAttribute : Attribute
    {
        public ScreenNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RepresentationAttribute : Attribute
    {
        public RepresentationAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Place of the activity in the host's tree, its levels separated by dots.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PathAttribute : Attribute
    {
        public PathAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// Icon of the activity: a resource embedded in the assembly of the given type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ImageAttribute : Attribute
    {
        public ImageAttribute(Type type, string resourceName)
        {
            Type = type;
            ResourceName = resourceName;
        }

        public Type Type { get; }

        public string ResourceName { get; }
    }

    /// <summary>
    /// Marks a property that the host reads after Execute. The flags are kept as given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IsOutAttribute : Attribute
    {
        public IsOutAttribute(params bool[] flags)
        {
            Flags = flags;
        }

        public bool[] Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IsRequiredAttribute : Attribute
    {
        public IsRequiredAttribute(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IsFilePathChooserAttribute : Attribute
    {
        public IsFilePathChooserAttribute(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }
}
