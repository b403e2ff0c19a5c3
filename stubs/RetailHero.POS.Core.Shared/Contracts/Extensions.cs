// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.Contracts.Extensions and
// .MetaData): what a plug-in exports (MEF) and how it describes itself. Not the host's code.
using System;
using System.Windows;

namespace RetailHero.POS.Core.Shared.Contracts.Extensions
{
    /// <summary>The contract a plug-in exports so that the host loads it.</summary>
    public interface ICustomExtension
    {
    }

    /// <summary>A plug-in that shows a panel in the host's info area.</summary>
    public interface ICustomInfoPanelContent
    {
        UIElement InfoPanelContent { get; }
        string Title { get; }
    }
}

namespace RetailHero.POS.Core.Shared.MetaData
{
    /// <summary>Names and versions a plug-in for the host; the host reads it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExtensionMetadataAttribute : Attribute
    {
        public ExtensionMetadataAttribute(string name, string description, string publisher, string extensionId, int major, int minor, int revision)
        {
        }
    }
}
