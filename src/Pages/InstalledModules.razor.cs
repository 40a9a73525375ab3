/*
 * Code-behind for a page that lists agent plugin instances, with a plugin-name search and a state
 * filter. On first load it reads the user's role once, then calls ReloadAsync. ReloadAsync fetches
 * the list from AgentPlugins using the current filter fields and replaces _rows; OnFilterChanged
 * reruns it. SummaryLine, OnRowRender and the static helpers only format what _rows holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Radzen;
using MelnoLia.ModuleRepository.Models;

namespace MelnoLia.Modules.ModuleBrowser.Pages
{
    public partial class InstalledModules
    {
        /// <summary>
        /// Replaced as a whole on each load and never null; it is reset to empty when a load fails.
        /// </summary>
        private List<AgentPluginInstanceDto> _rows = new();
        private bool _isLoading;
        private bool _isSuperAdmin;

        private string? _pluginNameSearch;
        private AgentPluginInstanceState? _stateFilter;

        /// <summary>
        /// Decides which empty-list message SummaryLine shows; a search of only whitespace counts
        /// as no filter.
        /// </summary>
        private bool _hasAnyFilter => !string.IsNullOrWhiteSpace(_pluginNameSearch) || _stateFilter is not null;

        /// <summary>
        /// Example: 3 rows from 2 agents, 2 Active and 1 Stale, give "3 plugin instances · 2 agents
        /// · 2 active · 1 stale". Active or stale counts of zero are left out.
        /// </summary>
        private string SummaryLine
        {
            get
            {
                if (_isLoading) return "Loading…";
                if (_rows.Count == 0) return _hasAnyFilter ? "No plugins match the current filters." : "No agent plugins advertised yet.";

                // One agent can own several rows, so agents are counted by distinct AgentId.
                var agentCount = _rows.Select(r => r.AgentId).Distinct().Count();
                var active     = _rows.Count(r => r.State == AgentPluginInstanceState.Active);
                var stale      = _rows.Count(r => r.State == AgentPluginInstanceState.Stale);

                var parts = new List<string>();
                parts.Add($"{_rows.Count} plugin instance{(_rows.Count == 1 ? "" : "s")}");
                parts.Add($"{agentCount} agent{(agentCount == 1 ? "" : "s")}");
                if (active > 0) parts.Add($"{active} active");
                if (stale  > 0) parts.Add($"{stale} stale");

                return string.Join(" · ", parts);
            }
        }


        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthState.GetAuthenticationStateAsync();
            // The role is read only here, so later reloads keep this value.
            _isSuperAdmin = authState.User.IsInRole("SuperAdmin");
            await ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            _isLoading = true;
            // Renders before the await so "Loading…" shows while the fetch runs.
            StateHasChanged();

            try
            {
                // tenantId is passed as null; only the name search and state filter narrow the
                // query.
                var data = await AgentPlugins.ListAsync(
                    tenantId:         null,
                    pluginNameSearch: _pluginNameSearch,
                    state:            _stateFilter);
                _rows = data.ToList();
            }
            catch (Exception ex)
            {
                Notify(NotificationSeverity.Error, "Failed to load agent plugin state", ex.Message);
                // Clears rows so that earlier data is not shown next to the error.
                _rows = new List<AgentPluginInstanceDto>();
            }
            finally
            {
                // Runs on success and failure alike, so the page never stays in the loading state.
                _isLoading = false;
                StateHasChanged();
            }
        }

        private Task OnFilterChanged() => ReloadAsync();

        private void OnRowRender(RowRenderEventArgs<AgentPluginInstanceDto> args)
        {
            // Only Stale rows get the extra class; other states render unchanged.
            if (args.Data.State == AgentPluginInstanceState.Stale)
                args.Attributes.Add("class", "row-stale");
        }

        private static string StateIcon(AgentPluginInstanceState s) => s switch
        {
            AgentPluginInstanceState.Active  => "check_circle",
            AgentPluginInstanceState.Stale   => "warning",
            AgentPluginInstanceState.Removed => "do_not_disturb_on",
            _ => "help",
        };

        private static string StateTooltip(AgentPluginInstanceState s) => s switch
        {
            AgentPluginInstanceState.Active  => "Plugin is in the most-recent advertise manifest.",
            AgentPluginInstanceState.Stale   => "Plugin was previously advertised but is absent from the latest manifest — operator disabled it or the daemon dropped it.",
            AgentPluginInstanceState.Removed => "Reserved for grace-period sweep promoting long-stale rows (Phase C).",
            _ => string.Empty,
        };

        private static string ShortHash(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return string.Empty;
            // "sha256:<hex>" → first 12 hex characters + "…".
            var sep = hash.IndexOf(':');
            // Example: "sha256:0123456789abcdef" gives "0123456789ab…". A string without a colon
            // is used whole, and 12 or fewer characters are returned as they are.
            var hex = sep < 0 ? hash : hash[(sep + 1)..];
            return hex.Length > 12 ? hex[..12] + "…" : hex;
        }

        private static string FormatAge(DateTime at)
        {
            // Example: an age of 90 minutes fails the minutes test and gives "1h ago". A time in
            // the future gives a negative age, which shows "just now".
            var age = DateTime.UtcNow - at.ToUniversalTime();
            if (age.TotalSeconds < 60) return "just now";
            if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalHours < 24)   return $"{(int)age.TotalHours}h ago";
            return $"{(int)age.TotalDays}d ago";
        }

        private void Notify(NotificationSeverity severity, string summary, string detail)
        {
            // Durations are in milliseconds, so errors stay 8 seconds and other severities stay 4.
            Notifications.Notify(new NotificationMessage
            {
                Severity = severity,
                Summary = summary,
                Detail = detail,
                Duration = severity == NotificationSeverity.Error ? 8000 : 4000,
            });
        }
    }
}
