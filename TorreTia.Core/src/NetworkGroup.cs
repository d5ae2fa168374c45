/*
 * Groups server profiles under one editable name, defaulting to "New Group", with its sidebar
 * entry starting expanded.
 */
using System.Collections.Generic;

namespace TorreTia.Core;

public sealed class NetworkGroup
{
    public string Name { get; set; } = "New Group";
    public List<ServerProfile> Servers { get; set; } = new();
    public bool SidebarExpanded { get; set; } = true;
}
