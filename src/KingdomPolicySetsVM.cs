/*
 * View model for the policy-set panel. Reload copies the sets, keeps the selection by Id and fills
 * the name selector. The resolved policies of the selected set go to KingdomPolicyPlanner for
 * feasibility and cost, to KingdomPolicyExecutor for immediate enactment, or to ManualPolicyRun
 * when the MCM setting turns off automatic votes. ExecuteShowDetails builds summary, policy and
 * perk rows for the info movie that KingdomPolicySetsPanel opens. RefreshDetails runs after each
 * reload, selection or enact to update the button text and EnactDisabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using static TaleWorlds.CampaignSystem.Clan;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection.Information;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace BLCharacterImport
{
	public class KingdomPolicySetsVM : ViewModel
	{
		/// <summary>
		/// The chosen set; a reload keeps it when a set with the same Id is still present.
		/// </summary>
		private PolicySetDto _selected;

		private readonly List<PolicySetDto> _sets = new List<PolicySetDto>();

		private SelectorVM<SelectorItemVM> _setList;

		private string _setButtonText = "";

		private string _statusText = "";

		private bool _enactDisabled = true;

		/// <summary>
		/// True while SetList.Refresh runs, so that OnSetSelected ignores the selector's callback
		/// during a reload.
		/// </summary>
		private bool _isRefreshing;

		/// <summary>
		/// False until the first non-null result, which lets the UI tell "Loading..." apart from
		/// "No policy sets".
		/// </summary>
		private bool _hasResult;

		private bool _isPanelVisible;

		[DataSourceProperty]
		public HintViewModel RefreshHint { get; } = new HintViewModel(new TextObject("Refresh the policy sets from GalriDor"));

		[DataSourceProperty]
		public SelectorVM<SelectorItemVM> SetList
		{
			get
			{
				return _setList;
			}
			set
			{
				if (value != _setList)
				{
					_setList = value;
					OnPropertyChangedWithValue(value, nameof(SetList));
				}
			}
		}

		[DataSourceProperty]
		public string SetButtonText
		{
			get
			{
				return _setButtonText;
			}
			set
			{
				if (value != _setButtonText)
				{
					_setButtonText = value;
					OnPropertyChangedWithValue(value, nameof(SetButtonText));
				}
			}
		}

		[DataSourceProperty]
		public string StatusText
		{
			get
			{
				return _statusText;
			}
			set
			{
				if (value != _statusText)
				{
					_statusText = value;
					OnPropertyChangedWithValue(value, nameof(StatusText));
				}
			}
		}

		[DataSourceProperty]
		public bool EnactDisabled
		{
			get
			{
				return _enactDisabled;
			}
			set
			{
				if (value != _enactDisabled)
				{
					_enactDisabled = value;
					OnPropertyChangedWithValue(value, nameof(EnactDisabled));
				}
			}
		}

		[DataSourceProperty]
		public bool IsPanelVisible
		{
			get
			{
				return _isPanelVisible;
			}
			set
			{
				if (value != _isPanelVisible)
				{
					_isPanelVisible = value;
					OnPropertyChangedWithValue(value, nameof(IsPanelVisible));
				}
			}
		}

		/// <summary>
		/// Has no change notification; KingdomPolicySetsPanel reads it in Tick to hide the panel
		/// while the info movie is open.
		/// </summary>
		public bool IsInfoOpen { get; set; }

		public KingdomPolicySetsVM()
		{
			// The selector starts empty with index -1, so nothing is selected until Reload.
			SetList = new SelectorVM<SelectorItemVM>(new List<string>(), -1, OnSetSelected);
		}

		/// <summary>
		/// If the result has an Error, the list is empty and the error shows as status; a null
		/// result leaves StatusText empty and keeps _hasResult false.
		/// </summary>
		public void Reload(PolicySetListResult result)
		{
			_sets.Clear();
			_hasResult = result != null;
			if (result != null && result.Error == null)
			{
				_sets.AddRange(result.Sets);
			}
			StatusText = result?.Error ?? "";
			// Example: previous selection Id "b", new sets [a, b] gives index 1; if "b" is gone
			// the index falls back to 0, and an empty list gives -1 and a null selection.
			int index = _selected == null ? -1 : _sets.FindIndex(set => set.Id == _selected.Id);
			if (index < 0 && _sets.Count > 0)
			{
				index = 0;
			}
			_selected = index >= 0 ? _sets[index] : null;
			_isRefreshing = true;
			try
			{
				// The finally block resets the flag even if Refresh throws, so later user
				// selections are not ignored.
				SetList.Refresh(_sets.Select(set => set.Name).ToList(), index, OnSetSelected);
			}
			finally
			{
				_isRefreshing = false;
			}
			RefreshDetails();
		}

		public void ExecuteRefresh()
		{
			PolicySetSync.Request(askedByUser: true);
		}

		public void ExecuteShowDetails()
		{
			KingdomPolicySetsPanel.OpenInfo(new KingdomPolicyInfoVM(_selected == null ? "GalriDor policy sets" : "GalriDor policy set: " + _selected.Name, BuildSummaryLines(), BuildPolicyRows(), BuildPerkRows(), KingdomPolicySetsPanel.CloseInfo));
		}

		/// <summary>
		/// Manual voting returns early because StartManualRun calls RefreshDetails itself; errors
		/// are shown and logged, and then details are refreshed.
		/// </summary>
		public void ExecuteEnact()
		{
			if (_selected == null || EnactDisabled)
			{
				return;
			}
			string name = _selected.Name;
			try
			{
				List<PolicyObject> targets = ResolvePolicies(_selected, out var unknown);
				if (IsManualVoting)
				{
					StartManualRun(name, targets, unknown);
					return;
				}
				string text = DescribeResult(KingdomPolicyExecutor.Run(targets, unknown));
				Message("set " + name + ": " + text);
				ImportLog.Write("policy set " + name + ": " + text);
			}
			catch (Exception ex)
			{
				Message("enact failed: " + ex.Message);
				ImportLog.Write("policy set enact error: " + ex);
			}
			RefreshDetails();
		}

		private void StartManualRun(string name, List<PolicyObject> targets, List<string> unknown)
		{
			// A block reason stops the run before it starts and is shown as a message.
			string blockReason = KingdomPolicyExecutor.BlockReason();
			if (blockReason != null)
			{
				Message("set " + name + ": " + blockReason);
				return;
			}
			// The completion callback reports the result and reloads whichever panel view model is
			// active at that time, which may be another instance if the panel was attached again.
			ManualPolicyRun.Start(new PolicySetRun(targets, unknown), KingdomPolicySetsPanel.OpenVoteWindow, KingdomPolicySetsPanel.IsVoteWindowBusy, result =>
			{
				string text = DescribeResult(result);
				Message("set " + name + ": " + text);
				ImportLog.Write("policy set " + name + " (manual votes): " + text);
				KingdomPolicySetsPanel.RefreshActive();
			});
			// Refreshing here lets EnactDisabled reflect ManualPolicyRun.IsActive now that the run
			// has started.
			RefreshDetails();
		}

		/// <summary>
		/// True only when the settings instance exists and AutoPolicyVotes is false; a missing
		/// instance counts as automatic voting.
		/// </summary>
		private static bool IsManualVoting => MCM.Abstractions.Base.Global.GlobalSettings<BLImportSettings>.Instance?.AutoPolicyVotes == false;

		private void OnSetSelected(SelectorVM<SelectorItemVM> selector)
		{
			if (!_isRefreshing)
			{
				int selectedIndex = selector.SelectedIndex;
				// An index out of range, including -1, clears the selection.
				_selected = selectedIndex >= 0 && selectedIndex < _sets.Count ? _sets[selectedIndex] : null;
				RefreshDetails();
			}
		}

		private void RefreshDetails()
		{
			SetButtonText = _selected?.Name ?? (_hasResult ? "No policy sets" : "Loading...");
			// Enacting stays disabled while a manual run is active or when CanEnact finds no
			// feasible step.
			EnactDisabled = ManualPolicyRun.IsActive || !CanEnact();
		}

		private bool CanEnact()
		{
			if (_selected == null)
			{
				return false;
			}
			if (KingdomPolicyExecutor.BlockReason() != null)
			{
				return false;
			}
			// Unknown ids are dropped here, and enacting is allowed only if at least one planned
			// action is feasible.
			return KingdomPolicyPlanner.BuildActions(PlayerClan.Kingdom, ResolvePolicies(_selected, out _)).Any(action => action.Feasible);
		}

		private List<string> BuildSummaryLines()
		{
			if (_selected == null)
			{
				return new List<string> { _hasResult ? "No policy sets yet. Save one on galridor.com (Policy tab), then press the refresh button." : "Policy sets are still loading." };
			}
			Kingdom kingdom = PlayerClan.Kingdom;
			List<PolicyObject> policies = ResolvePolicies(_selected, out var unknown);
			List<string> lines = new List<string> { "Set: " + _selected.Name + " (" + policies.Count + " policies)" };
			if (unknown.Count > 0)
			{
				lines.Add("Not in this game version, skipped: " + string.Join(", ", unknown));
			}
			string blockReason = KingdomPolicyExecutor.BlockReason();
			// A block reason ends the summary early, so no cost lines are added.
			if (blockReason != null)
			{
				lines.Add(blockReason);
				return lines;
			}
			if (policies.Count == 0)
			{
				lines.Add("Empty set: enacting it repeals every active policy.");
			}
			if (!KingdomPolicyPlanner.IsPlayerRuler(kingdom))
			{
				lines.Add("Voting as lord: " + (IsManualVoting ? "manual, the game's vote window opens before each step." : "automatic, the mod votes for you (MCM: Automatic policy votes)."));
			}
			List<PolicyAction> actions = KingdomPolicyPlanner.BuildActions(kingdom, policies);
			List<PolicyAction> feasible = actions.Where(action => action.Feasible).ToList();
			// The enact and repeal counts include steps that are not feasible.
			lines.Add($"Enact {actions.Count(action => !action.Repeal)}, repeal {actions.Count(action => action.Repeal)}.");
			if (actions.Count == 0)
			{
				lines.Add("Nothing to change: the kingdom already has this set.");
			}
			else
			{
				// Only feasible steps are summed; example: three actions, two feasible costing 100
				// and 150, gives "Estimated cost: 250 influence" plus the note about uncounted
				// steps.
				int cost = feasible.Sum(action => action.TotalCost);
				lines.Add("Estimated cost: " + cost + " influence" + (feasible.Count < actions.Count ? " (steps that will not pass the vote are not counted)" : "") + ".");
			}
			// Influence is cut to an int for display, so 99.9 shows as 99.
			lines.Add($"You have {(int)PlayerClan.Influence} influence.");
			List<string> perkNotes = KingdomPolicyPlanner.CostPerkNotes(kingdom);
			lines.Add(perkNotes.Count == 0 ? "Cost perks: none active." : "Cost perks: " + string.Join("; ", perkNotes) + ".");
			return lines;
		}

		private List<PolicyInfoRowVM> BuildPolicyRows()
		{
			List<PolicyInfoRowVM> rows = new List<PolicyInfoRowVM>();
			if (_selected == null || KingdomPolicyExecutor.BlockReason() != null)
			{
				return rows;
			}
			List<PolicyObject> selection = ResolvePolicies(_selected, out _);
			foreach (PolicyAction item in KingdomPolicyPlanner.BuildActions(PlayerClan.Kingdom, selection))
			{
				string name = item.Policy.Name.ToString();
				string operation = item.Repeal ? "Repeal" : "Enact";
				if (!item.Feasible)
				{
					rows.Add(new PolicyInfoRowVM(name, operation, "-", "will not pass the vote"));
					continue;
				}
				List<string> details = new List<string> { "proposal " + item.ProposalCost };
				if (item.Votes.Count > 0)
				{
					// The player's vote is the option whose weight equals PlayerWeight; if none
					// matches, "none" is shown.
					PolicyVote vote = item.Votes.FirstOrDefault(v => v.Weight == item.PlayerWeight);
					details.Add("your vote: " + (vote?.Label ?? "none"));
				}
				if (item.OverrideCost > 0)
				{
					details.Add("override " + item.OverrideCost);
				}
				// The influence check compares the total cost with the clan's current influence,
				// one row at a time, not summed over the set.
				if (item.TotalCost > PlayerClan.Influence)
				{
					details.Add("not enough influence");
				}
				rows.Add(new PolicyInfoRowVM(name, operation, item.TotalCost + " influence", string.Join(", ", details)));
			}
			return rows;
		}

		/// <summary>
		/// The perk rows show whether the clan leader owns each perk; the Royal Privilege row reads
		/// the kingdom's active policies and shows "not in effect" when there is no kingdom.
		/// </summary>
		private static List<PerkInfoRowVM> BuildPerkRows()
		{
			Hero leader = PlayerClan.Leader;
			Kingdom kingdom = PlayerClan.Kingdom;
			return new List<PerkInfoRowVM>
			{
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.Firebrand), DefaultPerks.Charm.Firebrand, "Proposal cost -" + Percent(DefaultPerks.Charm.Firebrand.PrimaryBonus) + "%. Every enact and repeal step costs less, as king and as lord."),
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.FlexibleEthics), DefaultPerks.Charm.FlexibleEthics, "Support cost -" + Percent(DefaultPerks.Charm.FlexibleEthics.PrimaryBonus) + "%. Your support in a vote costs less (the same for clans led by a holder of this perk)."),
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.GoodNatured), DefaultPerks.Charm.GoodNatured, "Clans that backed the losing side pay no influence for their support. Relations with lords with the Mercy trait grow faster."),
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.InBloom), DefaultPerks.Charm.InBloom, "Relations grow faster. Indirect: clans vote by their relations with the proposer and the sponsor."),
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.YoungAndRespectful), DefaultPerks.Charm.YoungAndRespectful, "Relations grow faster. Indirect, as above."),
				PerkRow(leader.GetPerkValue(DefaultPerks.Charm.Tribute), DefaultPerks.Charm.Tribute, "Relations with lords with a negative Mercy trait grow faster. Indirect, as above."),
				new PerkInfoRowVM(DefaultPolicies.RoyalPrivilege.Name.ToString(), kingdom != null && kingdom.ActivePolicies.Contains(DefaultPolicies.RoyalPrivilege) ? "in effect" : "not in effect", "Overriding the majority costs -20%, king only. A policy, not a perk."),
				new PerkInfoRowVM("Other charm perks", "-", "Oratory, Public Speaker, Immortal Charm and the rest do not change votes or vote costs (Immortal Charm changes influence income).")
			};
		}

		private static PerkInfoRowVM PerkRow(bool owned, PerkObject perk, string effect)
		{
			return new PerkInfoRowVM(perk.Name.ToString(), owned ? "owned by your leader" : "not owned", effect);
		}

		/// <summary>
		/// The sign is dropped and the value rounded, so a bonus of -0.2 shows as 20.
		/// </summary>
		private static int Percent(float bonus)
		{
			return (int)Math.Round(Math.Abs(bonus) * 100f);
		}

		/// <summary>
		/// Ids match StringId without regard to case; the first match wins, a repeated policy is
		/// added once, and ids with no match go into unknown in their original order.
		/// </summary>
		private static List<PolicyObject> ResolvePolicies(PolicySetDto set, out List<string> unknown)
		{
			List<PolicyObject> policies = new List<PolicyObject>();
			unknown = new List<string>();
			foreach (string id in set.Policies)
			{
				PolicyObject policy = PolicyObject.All.FirstOrDefault(p => string.Equals(p.StringId, id, StringComparison.OrdinalIgnoreCase));
				if (policy == null)
				{
					unknown.Add(id);
				}
				else if (!policies.Contains(policy))
				{
					policies.Add(policy);
				}
			}
			return policies;
		}

		/// <summary>
		/// Example: one enacted policy X, nothing else and 50 influence spent gives "enacted X.
		/// Spent 50 influence."; with no changes the text starts with "nothing changed".
		/// </summary>
		private static string DescribeResult(PolicySetRunResult result)
		{
			List<string> parts = new List<string>();
			if (result.Enacted.Count > 0)
			{
				parts.Add("enacted " + string.Join(", ", result.Enacted));
			}
			if (result.Repealed.Count > 0)
			{
				parts.Add("repealed " + string.Join(", ", result.Repealed));
			}
			if (result.Failed.Count > 0)
			{
				parts.Add("failed " + string.Join(", ", result.Failed));
			}
			string text = parts.Count == 0 ? "nothing changed" : string.Join("; ", parts);
			if (result.UnknownIds.Count > 0)
			{
				text = text + "; not in this game version, skipped: " + string.Join(", ", result.UnknownIds);
			}
			text = text + ". Spent " + result.InfluenceSpent + " influence.";
			if (result.StopReason != null)
			{
				text = text + " Stopped: " + result.StopReason;
			}
			return text;
		}

		private static void Message(string text)
		{
			InformationManager.DisplayMessage(new InformationMessage("GalriDor: " + text));
		}
	}
}
