/*
 * Maps a UI Automation control type id to a snake_case role name by offsetting the id into a fixed
 * table, and returns null outside that table.
 */
namespace Quavimex.Models;

/// <summary>
/// Names for UI Automation control type ids (UIA_ButtonControlTypeId = 50000 …
/// UIA_AppBarControlTypeId = 50040), as sent in the Auto Context <c>ui_role</c>.
/// </summary>
public static class FocusedFieldRoles
{
    /// <summary>
    /// The ids are contiguous from this base, so the id minus the base is the array index.
    /// </summary>
    private const int FirstControlTypeId = 50000;

    /// <summary>
    /// Order is the lookup: entry n belongs to id 50000 + n, so inserting or removing a name shifts
    /// every later role; the 41 entries cover 50000 to 50040.
    /// </summary>
    private static readonly string[] Names =
    [
        "button",         // 50000
        "calendar",       // 50001
        "check_box",      // 50002
        "combo_box",      // 50003
        "edit",           // 50004
        "hyperlink",      // 50005
        "image",          // 50006
        "list_item",      // 50007
        "list",           // 50008
        "menu",           // 50009
        "menu_bar",       // 50010
        "menu_item",      // 50011
        "progress_bar",   // 50012
        "radio_button",   // 50013
        "scroll_bar",     // 50014
        "slider",         // 50015
        "spinner",        // 50016
        "status_bar",     // 50017
        "tab",            // 50018
        "tab_item",       // 50019
        "text",           // 50020
        "tool_bar",       // 50021
        "tool_tip",       // 50022
        "tree",           // 50023
        "tree_item",      // 50024
        "custom",         // 50025
        "group",          // 50026
        "thumb",          // 50027
        "data_grid",      // 50028
        "data_item",      // 50029
        "document",       // 50030
        "split_button",   // 50031
        "window",         // 50032
        "pane",           // 50033
        "header",         // 50034
        "header_item",    // 50035
        "table",          // 50036
        "title_bar",      // 50037
        "separator",      // 50038
        "semantic_zoom",  // 50039
        "app_bar",        // 50040
    ];

    /// <summary>The role name, or null for a missing or unknown id.</summary>
    public static string? Name(int? controlTypeId)
    {
        if (controlTypeId is not { } id)
        {
            return null;
        }

        // Example: 50004 gives index 4, "edit"; 50041 gives 41, equal to the length, and 49999
        // gives -1, so both return null.
        var index = id - FirstControlTypeId;
        return index >= 0 && index < Names.Length ? Names[index] : null;
    }
}
