/*
 * Declares Windows Firewall COM types as embedded interop types: action, profile and direction
 * enums, plus interfaces for the policy, its rule collection and a rule. The TypeIdentifier and
 * Guid attributes tie each declaration to the firewall type library, so the runtime treats them as
 * that library's types. A policy exposes its Rules collection, which enumerates rules, adds them
 * and removes them by name, while INetFwRule3 carries a rule's fields.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_
    {
        /// <summary>
        /// Block is 0 and allow is 1 under implicit enum numbering.
        /// </summary>
        NET_FW_ACTION_BLOCK,
        NET_FW_ACTION_ALLOW,
        NET_FW_ACTION_MAX,
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_PROFILE_TYPE2_")]
    public enum NET_FW_PROFILE_TYPE2_
    {
        /// <summary>
        /// Profile values are bit flags, so profiles combine with |; ALL is int.MaxValue, which
        /// sets every bit.
        /// </summary>
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 2147483647,
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2,
        NET_FW_RULE_DIR_MAX = 3,
    }

    [ComImport, TypeIdentifier, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    public interface INetFwRules : IEnumerable
    {
        /// <summary>
        /// DispId gives each member's dispatch identifier from the type library, so these numbers
        /// must not change.
        /// </summary>
        [DispId(2)]
        void Add([MarshalAs(UnmanagedType.Interface), In] INetFwRule rule);

        [DispId(3)]
        void Remove([MarshalAs(UnmanagedType.BStr), In] string Name);
    }

    [ComImport, TypeIdentifier, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    public interface INetFwRule
    {
        string Name { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [DispId(1)] [param: In, MarshalAs(UnmanagedType.BStr)]
        set; }
    }

    [ComImport, TypeIdentifier, Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// IndexerName exposes this indexer as FirewallEnabled, read or set for each profile.
        /// </summary>
        [IndexerName("FirewallEnabled")]
        bool this[[In] NET_FW_PROFILE_TYPE2_ profileType] { [DispId(2)]
            get;
            [DispId(2)] [param: In]
            set;
        }

        INetFwRules Rules { [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)]
        get; }
    }

    [ComImport, TypeIdentifier, Guid("9C27C8DA-189B-4DDE-89F7-8B39A316782C")]
    public interface INetFwRule2 : INetFwRule
    {
    }

    [ComImport, TypeIdentifier, Guid("B21563FF-D696-4222-AB46-4E89B73AB34A")]
    public interface INetFwRule3 : INetFwRule2, INetFwRule
    {
        /// <summary>
        /// Name is redeclared here with the same dispatch identifier 1 as in INetFwRule.
        /// </summary>
        new string Name { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ApplicationName { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        NET_FW_RULE_DIRECTION_ Direction { [DispId(11)] get; [DispId(11)] [param: In] set; }
        string InterfaceTypes { [DispId(13)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(13)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        bool Enabled { [DispId(14)] get; [DispId(14)] [param: In] set; }
        NET_FW_ACTION_ Action { [DispId(18)] get; [DispId(18)] [param: In] set; }
        string LocalUserAuthorizedList { [DispId(22)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(22)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
