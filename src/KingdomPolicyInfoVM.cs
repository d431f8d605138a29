/*
 * View models for a three-tab information window: a summary text, a list of policy rows and a list
 * of perk rows. The caller builds every row and line of text beforehand; the main view model only
 * joins the summary lines with newlines, copies both row lists into binding lists and labels the
 * tabs. Switching tabs always goes through ShowTab, which writes all three tab flags together.
 * Closing is handed back to the owner through the callback it passed in.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    /// <summary>
    /// One policy row in the policies tab. Its text is set once in the constructor and has no
    /// setters, so it raises no change notifications.
    /// </summary>
    public sealed class PolicyInfoRowVM : ViewModel
    {
        public PolicyInfoRowVM(string name, string action, string cost, string detail)
        {
            Name = name;
            ActionText = action;
            CostText = cost;
            DetailText = detail;
        }

        [DataSourceProperty] public string Name { get; }
        [DataSourceProperty] public string ActionText { get; }
        [DataSourceProperty] public string CostText { get; }
        [DataSourceProperty] public string DetailText { get; }
    }

    /// <summary>
    /// One perk row in the perks tab. Like the policy row, its text never changes after
    /// construction.
    /// </summary>
    public sealed class PerkInfoRowVM : ViewModel
    {
        public PerkInfoRowVM(string name, string status, string effect)
        {
            Name = name;
            StatusText = status;
            EffectText = effect;
        }

        [DataSourceProperty] public string Name { get; }
        [DataSourceProperty] public string StatusText { get; }
        [DataSourceProperty] public string EffectText { get; }
    }

    public sealed class KingdomPolicyInfoVM : ViewModel
    {
        /// <summary>
        /// May be null, in which case ExecuteClose does nothing.
        /// </summary>
        private readonly Action _onClose;
        /// <summary>
        /// Starts true while the other two start false, so the first render shows the summary
        /// before any tab command runs.
        /// </summary>
        private bool _isSummaryTab = true;
        private bool _isPoliciesTab;
        private bool _isPerksTab;

        public KingdomPolicyInfoVM(string title,
                                   List<string> summaryLines,
                                   List<PolicyInfoRowVM> policies,
                                   List<PerkInfoRowVM> perks,
                                   Action onClose)
        {
            _onClose = onClose;
            TitleText = title;
            SummaryText = string.Join("\n", summaryLines);
            foreach (var policy in policies)
                PolicyRows.Add(policy);
            foreach (var perk in perks)
                PerkRows.Add(perk);

            SummaryTabText = "Summary";
            // The count comes from the list passed in, so three policy rows give "Policies (3)".
            // The perks tab carries no count.
            PoliciesTabText = "Policies (" + policies.Count + ")";
            PerksTabText = "Perks";
            CloseText = "Close";
        }

        [DataSourceProperty] public string TitleText { get; }
        [DataSourceProperty] public string SummaryText { get; }
        /// <summary>
        /// Created at declaration, so the list already exists when the constructor body fills it.
        /// </summary>
        [DataSourceProperty] public MBBindingList<PolicyInfoRowVM> PolicyRows { get; } = new MBBindingList<PolicyInfoRowVM>();
        [DataSourceProperty] public MBBindingList<PerkInfoRowVM> PerkRows { get; } = new MBBindingList<PerkInfoRowVM>();
        [DataSourceProperty] public string SummaryTabText { get; }
        [DataSourceProperty] public string PoliciesTabText { get; }
        [DataSourceProperty] public string PerksTabText { get; }
        [DataSourceProperty] public string CloseText { get; }

        /// <summary>The summary tab is the default view.</summary>
        [DataSourceProperty]
        public bool IsSummaryTab
        {
            get => _isSummaryTab;
            set
            {
                // Raises a notification only on a real change, so setting the same value again
                // stays silent.
                if (value != _isSummaryTab)
                {
                    _isSummaryTab = value;
                    OnPropertyChangedWithValue(value, nameof(IsSummaryTab));
                }
            }
        }

        [DataSourceProperty]
        public bool IsPoliciesTab
        {
            get => _isPoliciesTab;
            set
            {
                if (value != _isPoliciesTab)
                {
                    _isPoliciesTab = value;
                    OnPropertyChangedWithValue(value, nameof(IsPoliciesTab));
                }
            }
        }

        [DataSourceProperty]
        public bool IsPerksTab
        {
            get => _isPerksTab;
            set
            {
                if (value != _isPerksTab)
                {
                    _isPerksTab = value;
                    OnPropertyChangedWithValue(value, nameof(IsPerksTab));
                }
            }
        }

        public void ExecuteShowSummary() => ShowTab(true, false, false);
        public void ExecuteShowPolicies() => ShowTab(false, true, false);
        public void ExecuteShowPerks() => ShowTab(false, false, true);
        public void ExecuteClose() => _onClose?.Invoke();

        /// <summary>
        /// All three flags are written every time. After any Execute call exactly one flag is true,
        /// but between these assignments the binding can briefly see two of them true, for example
        /// when moving from the policies tab back to the summary.
        /// </summary>
        private void ShowTab(bool summary, bool policies, bool perks)
        {
            IsSummaryTab = summary;
            IsPoliciesTab = policies;
            IsPerksTab = perks;
        }
    }
}
