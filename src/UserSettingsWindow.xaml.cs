/*
 * Holds private state for a partial WPF window: a nullable integer, an integer and several boolean
 * flags, all starting at their defaults.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;

namespace alvatix;

public partial class UserSettingsWindow : Window
{
    private int? _selectedUserId;
    private bool _suppressMenuCascade;
    private bool _suppressKisitli = false;
    private int _tsAtananlarMudahaleLoaded = 0;

    private bool _dashSelectAllSyncing;
    private bool _dashBulkToggling;
}
