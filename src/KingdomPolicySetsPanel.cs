/*
 * Adds a policy-set panel to the kingdom management screen and keeps it in step with that screen.
 * A Harmony postfix on ScreenBase.AddLayer passes the kingdom screen's main layer to Queue, which
 * also looks up the screen's DataSource property by reflection. Tick runs each frame: it attaches
 * the panel once the data source exists, then works out again whether the panel should be visible.
 * Attach and Detach own the static state, which covers the loaded movie, the layer, the active
 * view model and the SetsChanged subscription; OpenInfo and CloseInfo load a second movie on that
 * same layer. A second patch hides one MCM setting unless the detected game profile matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MCM.Abstractions;
using MCM.Abstractions.Base;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement;
using TaleWorlds.Core.ViewModelCollection.Selector;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace BLCharacterImport
{
	internal static class KingdomPolicySetsPanel
	{
		private const string MovieName = "BLDBPolicySets";

		private const string InfoMovieName = "BLDBPolicyInfo";

		private const string MainLayerName = "KingdomScreen";

		/// <summary>
		/// The view model currently bound to the loaded movie; null while no panel is attached, so
		/// OnSetsChanged, RefreshActive and the visibility update in Tick do nothing then.
		/// </summary>
		private static KingdomPolicySetsVM _active;

		private static GauntletLayer _layer;

		private static GauntletMovieIdentifier _movie;

		private static GauntletMovieIdentifier _infoMovie;

		/// <summary>
		/// Set by Queue and left pending until the screen's data source exists; Tick clears it
		/// before calling Attach.
		/// </summary>
		private static ScreenLayer _pendingLayer;

		private static ScreenBase _screen;

		/// <summary>
		/// Looked up per screen type in Queue; while it is null, CurrentDataSource returns null and
		/// the panel is never attached.
		/// </summary>
		private static PropertyInfo _dataSourceProperty;

		/// <summary>
		/// Layers with any other name are ignored, and a later matching layer replaces the pending
		/// screen and layer.
		/// </summary>
		public static void Queue(ScreenBase screen, ScreenLayer layer)
		{
			if (layer.Name == MainLayerName)
			{
				_screen = screen;
				_pendingLayer = layer;
				_dataSourceProperty = AccessTools.Property(screen.GetType(), "DataSource");
				if (_dataSourceProperty == null)
				{
					ImportLog.Write("policy sets panel: DataSource property not found on " + screen.GetType().FullName);
				}
			}
		}

		public static void Tick()
		{
			try
			{
				// The manual vote run is advanced every frame, whether or not a panel is attached.
				ManualPolicyRun.Tick();
				if (_pendingLayer != null && CurrentDataSource() != null)
				{
					// The pending layer is cleared before Attach, so a failing Attach is tried
					// once and not again on every tick.
					ScreenLayer layer = _pendingLayer;
					_pendingLayer = null;
					Attach(layer);
				}
				if (_active != null)
				{
					KingdomManagementVM dataSource = CurrentDataSource();
					// Visible only while the policy tab is shown and no decision popup, fief gift
					// view, info movie or inquiry is open; a null data source makes the first test
					// false, which hides it.
					_active.IsPanelVisible = dataSource?.Policy?.Show == true && dataSource?.Decision?.IsActive != true && dataSource?.GiftFief?.IsOpen != true && !_active.IsInfoOpen && !InformationManager.IsAnyInquiryActive();
				}
			}
			catch (Exception ex)
			{
				ImportLog.Write("policy sets tick error: " + ex.Message);
			}
		}

		private static KingdomManagementVM CurrentDataSource()
		{
			if (_screen != null && _dataSourceProperty != null)
			{
				return _dataSourceProperty.GetValue(_screen) as KingdomManagementVM;
			}
			return null;
		}

		/// <summary>
		/// Only a GauntletLayer with the main layer's name is used, because LoadMovie needs a
		/// GauntletLayer.
		/// </summary>
		public static void Attach(ScreenLayer layer)
		{
			if (!(layer is GauntletLayer gauntletLayer) || layer.Name != MainLayerName)
			{
				return;
			}
			// Detach runs first so that an earlier movie is released and OnSetsChanged is never
			// subscribed twice.
			Detach();
			try
			{
				KingdomPolicySetsVM vm = new KingdomPolicySetsVM();
				// The cached sets fill the list at once, and Request then fetches fresh ones,
				// which arrive through SetsChanged and OnSetsChanged.
				vm.Reload(PolicySetSync.Sets);
				_movie = gauntletLayer.LoadMovie(MovieName, vm);
				_layer = gauntletLayer;
				_active = vm;
				PolicySetSync.SetsChanged += OnSetsChanged;
				PolicySetSync.Request();
				ImportLog.Write("policy sets panel shown");
			}
			catch (Exception ex)
			{
				ImportLog.Write("policy sets panel failed: " + ex);
			}
		}

		public static void Detach()
		{
			// CloseInfo runs first because it needs _layer, which is cleared below.
			CloseInfo();
			try
			{
				if (_layer != null && _movie != null)
				{
					_layer.ReleaseMovie(_movie);
				}
			}
			catch (Exception ex)
			{
				ImportLog.Write("policy sets panel detach: " + ex.Message);
			}
			PolicySetSync.SetsChanged -= OnSetsChanged;
			_active = null;
			_layer = null;
			_movie = null;
		}

		private static void OnSetsChanged()
		{
			_active?.Reload(PolicySetSync.Sets);
		}

		internal static void OpenInfo(KingdomPolicyInfoVM info)
		{
			if (_layer != null)
			{
				// At most one info movie is loaded, so any earlier one is released before the new
				// one loads.
				CloseInfo();
				_infoMovie = _layer.LoadMovie(InfoMovieName, info);
				if (_active != null)
				{
					// IsInfoOpen hides the panel on the next Tick until CloseInfo clears it.
					_active.IsInfoOpen = true;
				}
			}
		}

		internal static void CloseInfo()
		{
			try
			{
				if (_layer != null && _infoMovie != null)
				{
					_layer.ReleaseMovie(_infoMovie);
				}
			}
			catch (Exception ex)
			{
				ImportLog.Write("policy info close error: " + ex.Message);
			}
			_infoMovie = null;
			if (_active != null)
			{
				_active.IsInfoOpen = false;
			}
		}

		internal static void OpenVoteWindow(KingdomDecision decision)
		{
			// Hands the decision to the screen's own decision view model; nothing happens if the
			// data source or its Decision is null.
			CurrentDataSource()?.Decision?.RefreshWith(decision);
		}

		internal static bool IsVoteWindowBusy()
		{
			// Busy while the screen's decision view model holds a decision; false when there is no
			// data source.
			return CurrentDataSource()?.Decision?.CurrentDecision != null;
		}

		internal static void RefreshActive()
		{
			_active?.Reload(PolicySetSync.Sets);
		}
	}
	[HarmonyPatch(typeof(ScreenBase), "AddLayer")]
	internal static class KingdomScreen_AddLayer_Patch
	{
		/// <summary>
		/// Runs after every AddLayer call, and the type is matched by its full name string, which
		/// includes derived screens.
		/// </summary>
		private static void Postfix(ScreenBase __instance, ScreenLayer layer)
		{
			if (ScreenTypes.IsOrDerivesFrom(__instance.GetType(), "SandBox.GauntletUI.GauntletKingdomScreen"))
			{
				KingdomPolicySetsPanel.Queue(__instance, layer);
			}
		}
	}
	[HarmonyPatch]
	internal static class McmTaomOnlySetting_Patch
	{
		private const string DiscovererMethod = "MCM.Implementation.AttributeSettingsPropertyDiscoverer:GetProperties";

		/// <summary>
		/// When the target method cannot be found, Prepare returns false and Harmony skips this
		/// patch.
		/// </summary>
		private static bool Prepare()
		{
			return TargetMethod() != null;
		}

		private static MethodBase TargetMethod()
		{
			return AccessTools.Method(DiscovererMethod);
		}

		private static void Postfix(BaseSettings settings, ref IEnumerable<ISettingsPropertyDefinition> __result)
		{
			// For these settings, unless the detected profile equals the compared value, the
			// AutoCareer definition is removed; other definitions pass through, and so does any
			// entry that is not a SettingsPropertyDefinition.
			if (settings is BLImportSettings && GameProfile.Detect() != "taom")
			{
				__result = __result.Where(definition => !(definition is SettingsPropertyDefinition property) || property.Id != "AutoCareer");
			}
		}
	}
}
