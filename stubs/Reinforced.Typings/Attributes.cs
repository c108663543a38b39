// Replacement for Reinforced.Typings, which no registry here serves: only the two attributes that GalnoDex.Talrotro
// marks its models with, for the TypeScript declarations that the real package generates. Nothing is generated here.
namespace Reinforced.Typings.Attributes
{
    /// <summary>Exports an enum to TypeScript; with UseString its members are string values (their names).</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class TsEnumAttribute : Attribute
    {
        public bool UseString { get; set; }
    }

    /// <summary>Exports a class to TypeScript as an interface; AutoI prefixes its name with "I".</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TsInterfaceAttribute : Attribute
    {
        public bool AutoI { get; set; } = true;
    }
}
