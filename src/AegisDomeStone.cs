/*
 * A networked runestone piece keeps a dome's state in its ZDO: fuel in seconds, polygon string,
 * area, active flag and no-cost flag. Fields mirror that state for local use. Start gives fuel a
 * default of 7200 if none is stored, then PeriodicSync runs SyncFromZDO once a second. SyncFromZDO
 * pulls the ZDO values and registers or unregisters the zone with SafeZoneManager. Methods that
 * write (AddFuel, SetNoCost, SavePolygon, ClearPolygon) claim ownership and write the ZDO; all but
 * ClearPolygon then recompute activity through CheckActiveState. Interact opens the map editor and
 * UseItem turns trophies into fuel. When the piece is destroyed, its ZDO fields are reset and its
 * zone is unregistered.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace AegisDome
{
    public class AegisDomeStone : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView? m_nview;
        private ZDOID m_zdoid = ZDOID.None;
        /// <summary>
        /// Local default of 7200 seconds. It is replaced by the stored value in Start.
        /// </summary>
        private float m_fuelAmount = 7200f;
        private float m_polygonArea = 0f;
        private string m_cachedPolyStr = "";
        private Vector2[]? m_polygonXZ;
        private bool m_isActive = false;
        private bool m_isNoCost = false;
        private bool m_isPieceDestroyed = false;
        /// <summary>
        /// The -999 sentinel differs from any real fuel value by more than 0.1, so the first
        /// SyncFromZDO always counts as a significant change and registers the zone.
        /// </summary>
        private float m_lastSyncedFuel = -999f;
        private bool m_lastSyncedActive = false;
        private bool m_lastSyncedNoCost = false;
        /// <summary>
        /// Together with m_cachedHoverText, this limits hover text rebuilding to once every 0.25 s.
        /// </summary>
        private float m_lastHoverUpdate = -1f;
        private string m_cachedHoverText = "";

        /// <summary>
        /// ZDO keys shared between all clients that load this piece.
        /// </summary>
        public static readonly int HashFuel = "AegisDome_Fuel".GetStableHashCode();
        public static readonly int HashArea = "AegisDome_Area".GetStableHashCode();
        public static readonly int HashPolyStr = "AegisDome_PolyStr".GetStableHashCode();
        public static readonly int HashActive = "AegisDome_Active".GetStableHashCode();
        public static readonly int HashNoCost = "AegisDome_NoCost".GetStableHashCode();

        private void Awake()
        {
            // The ZNetView may sit on this object or on a parent.
            m_nview = this.GetComponent<ZNetView>() ?? this.GetComponentInParent<ZNetView>();
            if (m_nview != null && m_nview.GetZDO() != null)
            {
                // The id is captured early so that CleanupStone can still look up the ZDO through
                // ZDOMan if the view no longer returns it.
                m_zdoid = m_nview.GetZDO().m_uid;
            }

            WearNTear wnt = this.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // This handler is removed again in OnDestroy.
                wnt.m_onDestroyed += OnPieceDestroyed;
            }
        }

        private void OnPieceDestroyed()
        {
            m_isPieceDestroyed = true;
            // The flag makes the later OnDestroy also run the full cleanup. A plain unload leaves
            // the flag false, which keeps the ZDO data and the zone registration.
            CleanupStone(true);
        }

        private void OnDestroy()
        {
            // Stops the PeriodicSync repeat started in Start.
            CancelInvoke();
            WearNTear wnt = this.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_onDestroyed -= OnPieceDestroyed;
            }
            CleanupStone(m_isPieceDestroyed);
        }

        private void CleanupStone(bool pieceBrokenPermanently)
        {
            if (AegisDomeMapEditor.ActiveStone == this)
            {
                AegisDomeMapEditor.CloseEditor(true);
            }

            // Only a permanently broken piece wipes the dome fields in its ZDO and drops the zone.
            if (pieceBrokenPermanently && !m_zdoid.IsNone())
            {
                // Falls back to looking up the ZDO by the stored id when the view no longer
                // returns it.
                ZDO? zdo = m_nview?.GetZDO() ?? (ZDOMan.instance != null ? ZDOMan.instance.GetZDO(m_zdoid) : null);
                if (zdo != null && zdo.IsValid())
                {
                    zdo.Set(HashPolyStr, "");
                    zdo.Set(HashActive, false);
                    zdo.Set(HashFuel, 0f);
                    zdo.Set(HashNoCost, false);
                }
                SafeZoneManager.UnregisterZone(m_zdoid);
            }
        }

        private void Start()
        {
            // Covers the case where the ZDO was not yet available in Awake.
            if (m_zdoid.IsNone() && m_nview != null && m_nview.GetZDO() != null)
            {
                m_zdoid = m_nview.GetZDO().m_uid;
            }

            ZDO? zdo = m_nview?.GetZDO();
            if (zdo != null)
            {
                // The -1 default detects a missing key. A stone seen for the first time gets 7200
                // seconds written to its ZDO.
                float currentFuel = zdo.GetFloat(HashFuel, -1f);
                if (currentFuel < 0f)
                {
                    zdo.Set(HashFuel, 7200f);
                    m_fuelAmount = 7200f;
                }
                else
                {
                    m_fuelAmount = currentFuel;
                }

                m_isNoCost = zdo.GetBool(HashNoCost, false);
                SyncFromZDO(zdo);
            }

            // First run after 1 s, then every 1 s until CancelInvoke in OnDestroy.
            InvokeRepeating("PeriodicSync", 1f, 1f);
        }

        /// <summary>
        /// Consumption grows linearly with area and never drops below 1. Example: 5000 m² gives 1 +
        /// 5000 × 0.0002 = 2.0, and a negative area gives 1. Here the rate is only used for the
        /// hover display.
        /// </summary>
        public static float CalculateFuelRate(float area)
        {
            return Mathf.Max(1f, 1f + Mathf.Max(0f, area) * 0.0002f);
        }

        public string GetHoverText()
        {
            if (m_nview == null || !m_nview.IsValid()) return "";

            // An empty cache is always rebuilt, even inside the 0.25 s window.
            if (Time.time - m_lastHoverUpdate < 0.25f && !string.IsNullOrEmpty(m_cachedHoverText))
            {
                return m_cachedHoverText;
            }
            m_lastHoverUpdate = Time.time;

            float rate = CalculateFuelRate(m_polygonArea);
            string header = AegisDomePlugin.T("AegisDome Runestone", "Рунный камень AegisDome", "Рунний камінь AegisDome", "Piedra rúnica AegisDome");
            string usePrompt = AegisDomePlugin.T("[<color=yellow><b>$KEY_Use</b></color>] Edit safe zone", "[<color=yellow><b>$KEY_Use</b></color>] Редактировать область защиты", "[<color=yellow><b>$KEY_Use</b></color>] Редагувати область захисту", "[<color=yellow><b>$KEY_Use</b></color>] Editar zona protegida");
            string fuelLabel = AegisDomePlugin.T("Fuel", "Топливо", "Паливо", "Combustible");
            string secUnit = AegisDomePlugin.T("sec", "сек", "сек", "s");
            string areaLabel = AegisDomePlugin.T("Area", "Площадь", "Площа", "Área");
            string areaUnit = AegisDomePlugin.T("sq.m", "кв.м", "кв.м", "m²");
            string rateLabel = AegisDomePlugin.T("Consumption", "Расход", "Витрата", "Consumo");
            string rateUnit = AegisDomePlugin.T("sec/sec", "сек/сек", "сек/сек", "s/s");
            string statusLabel = AegisDomePlugin.T("Status", "Статус", "Статус", "Estado");
            string activeStatus = AegisDomePlugin.T("Dome ACTIVE", "Купол АКТИВЕН", "Купол АКТИВНИЙ", "Cúpula ACTIVA");
            string inactiveStatus = AegisDomePlugin.T("Dome INACTIVE", "Купол НЕАКТИВЕН", "Купол НЕАКТИВНИЙ", "Cúpula INACTIVA");
            string trophyHint = AegisDomePlugin.T("[<color=yellow><b>1-8</b></color>] Add trophy (Swamp and above)", "[<color=yellow><b>1-8</b></color>] Добавить трофей (Болота и выше)", "[<color=yellow><b>1-8</b></color>] Додати трофей (Болота і вище)", "[<color=yellow><b>1-8</b></color>] Añadir trofeo (Pantano y superior)");

            // Negative fuel is shown as 0, and a no-cost dome shows ∞ instead of a number.
            string fuelDisplay = m_isNoCost ? "<color=yellow>∞</color>" : $"<color=yellow>{Mathf.Max(0f, m_fuelAmount):F0}</color> {secUnit}";
            // Localize runs on the whole text so that the $KEY_Use token inside the prompt is
            // resolved.
            m_cachedHoverText = Localization.instance.Localize(
                $"{header}\n" +
                $"{usePrompt}\n" +
                $"{fuelLabel}: {fuelDisplay}\n" +
                $"{areaLabel}: <color=yellow>{m_polygonArea:F0}</color> {areaUnit}\n" +
                $"{rateLabel}: <color=yellow>{rate:F2}</color> {rateUnit}\n" +
                $"{statusLabel}: " + (m_isActive ? $"<color=green>{activeStatus}</color>" : $"<color=red>{inactiveStatus}</color>") + $"\n" +
                $"{trophyHint}"
            );
            return m_cachedHoverText;
        }

        public string GetHoverName()
        {
            return AegisDomePlugin.PieceLocalizedName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use is ignored so that holding the key does not reopen the editor repeatedly.
            // Non-player users are rejected.
            if (hold) return false;
            if (!(user is Player)) return false;

            // Taking ownership first lets the editor's later SavePolygon and ClearPolygon writes
            // land on this client's copy of the ZDO.
            EnsureOwnership();
            AegisDomeMapEditor.OpenEditorForStone(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returning false for anything that is not a trophy leaves the item use unhandled.
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
            {
                return false;
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            // Both the prefab name and the shared item name are matched against the forbidden set.
            // A rejected trophy returns true but is not removed.
            if (SafeZoneManager.ForbiddenLowTierTrophies.Contains(prefabName) || SafeZoneManager.ForbiddenLowTierTrophies.Contains(item.m_shared.m_name))
            {
                user.Message(MessageHud.MessageType.Center, AegisDomePlugin.T("The dome's magic rejects weak trophies from the Meadows and Black Forest!", "Магия купола отвергает слабые трофеи Лугов и Черного Леса!", "Магія купола відкидає слабкі трофеї Лугів та Чорного Лісу!", "¡La magia de la cúpula rechaza los trofeos débiles de las Praderas y el Bosque Negro!"));
                return true;
            }

            EnsureOwnership();

            // Each accepted trophy adds a fixed 1800 seconds regardless of its kind, and exactly
            // one item is removed.
            float fuelGain = 1800f;
            AddFuel(fuelGain);
            SafeZoneManager.PlaySFX("sfx_oven_take", transform.position);

            user.GetInventory().RemoveOneItem(item);
            user.Message(MessageHud.MessageType.TopLeft, AegisDomePlugin.T($"Fuel added: +{fuelGain:F0} sec", $"Добавлено топлива: +{fuelGain:F0} сек", $"Додано палива: +{fuelGain:F0} сек", $"Combustible añadido: +{fuelGain:F0} s"));
            return true;
        }

        public void EnsureOwnership()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
        }

        public void SetNoCost(bool noCost)
        {
            EnsureOwnership();
            m_isNoCost = noCost;
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(HashNoCost, noCost);
            }
            CheckActiveState();
        }

        public void AddFuel(float amount)
        {
            EnsureOwnership();
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo == null) return;

            // The stored fuel is clamped to 0 before adding. Example: a stored −50 plus 1800 gives
            // 1800, not 1750.
            m_fuelAmount = Mathf.Max(0f, zdo.GetFloat(HashFuel, 0f)) + amount;
            zdo.Set(HashFuel, m_fuelAmount);
            CheckActiveState();
        }

        private void CheckActiveState()
        {
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo == null) return;

            bool wasActive = m_isActive;
            // The ZDO is re-read so that values written by another owner win over the local
            // fields.
            m_fuelAmount = zdo.GetFloat(HashFuel, m_fuelAmount);
            m_isNoCost = zdo.GetBool(HashNoCost, m_isNoCost);
            // A dome is active only with no-cost or positive fuel, and also a polygon of at least
            // 3 vertices.
            m_isActive = (m_isNoCost || m_fuelAmount > 0f) && m_polygonXZ != null && m_polygonXZ.Length >= 3;

            // The activation sound plays on the inactive-to-active transition. The depletion sound
            // plays only when fuel ran out on a dome without no-cost, not when the polygon was
            // removed.
            if (!wasActive && m_isActive)
            {
                SafeZoneManager.PlaySFX("sfx_malicious_ice_break", transform.position);
            }
            else if (wasActive && !m_isActive && m_fuelAmount <= 0f && !m_isNoCost)
            {
                SafeZoneManager.PlaySFX("sfx_charred_death", transform.position);
            }

            zdo.Set(HashActive, m_isActive);
            zdo.Set(HashFuel, m_fuelAmount);
            zdo.Set(HashNoCost, m_isNoCost);

            // The zone is registered even while inactive, so SafeZoneManager still knows about the
            // outline with its active flag false.
            if (m_polygonXZ != null && m_polygonXZ.Length >= 3)
            {
                SafeZoneManager.RegisterZone(zdo.m_uid, transform.position, m_polygonXZ, m_polygonArea, m_fuelAmount, m_isActive, m_isNoCost);
            }
            else
            {
                SafeZoneManager.UnregisterZone(zdo.m_uid);
            }
        }

        private void SyncFromZDO(ZDO zdo)
        {
            if (m_zdoid.IsNone())
            {
                m_zdoid = zdo.m_uid;
            }

            // The fuel and no-cost defaults are the current field values, so missing keys keep
            // local state.
            float fuel = zdo.GetFloat(HashFuel, m_fuelAmount);
            float area = zdo.GetFloat(HashArea, 0f);
            bool active = zdo.GetBool(HashActive, false);
            bool noCost = zdo.GetBool(HashNoCost, m_isNoCost);
            string polyStr = zdo.GetString(HashPolyStr, "");

            bool polyChanged = polyStr != m_cachedPolyStr;
            // Fuel changes of 0.1 s or less do not count as significant, so steady fuel drain does
            // not re-register the zone every tick.
            bool significantChange = polyChanged || (active != m_lastSyncedActive) || (noCost != m_lastSyncedNoCost) || (Mathf.Abs(fuel - m_lastSyncedFuel) > 0.1f);

            m_fuelAmount = fuel;
            m_isActive = active;
            m_isNoCost = noCost;
            if (polyChanged)
            {
                m_cachedPolyStr = polyStr;
                m_polygonXZ = SafeZoneManager.ParsePolygonString(polyStr);
                if (m_polygonXZ != null && m_polygonXZ.Length >= 3)
                {
                    // The area is recomputed only when the stored area is not positive. Only the
                    // owner writes it back, so non-owners recompute it locally each time the
                    // polygon string changes.
                    if (area <= 0f)
                    {
                        area = SafeZoneGeometry.CalculatePolygonAreaXZ(m_polygonXZ);
                        if (m_nview != null && m_nview.IsOwner()) zdo.Set(HashArea, area);
                    }
                }
                m_polygonArea = area;
            }
            else if (area > 0f)
            {
                m_polygonArea = area;
            }

            // The early return still updates the fields above. It skips only registration, and
            // only when the zone is already known to SafeZoneManager.
            if (!significantChange && SafeZoneManager.HasZone(zdo.m_uid))
            {
                return;
            }

            // These are updated only when registering, so a skipped sync does not move the change
            // baseline.
            m_lastSyncedFuel = fuel;
            m_lastSyncedActive = active;
            m_lastSyncedNoCost = noCost;

            if (m_polygonXZ != null && m_polygonXZ.Length >= 3)
            {
                SafeZoneManager.RegisterZone(zdo.m_uid, transform.position, m_polygonXZ, m_polygonArea, m_fuelAmount, m_isActive, m_isNoCost);
            }
            else
            {
                SafeZoneManager.UnregisterZone(zdo.m_uid);
            }
        }

        private void PeriodicSync()
        {
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo == null || !zdo.IsValid()) return;
            SyncFromZDO(zdo);
        }

        public void SavePolygon(Vector2[] points)
        {
            if (points == null || points.Length < 3) return;
            EnsureOwnership();
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo == null) return;

            m_polygonXZ = points;
            m_polygonArea = SafeZoneGeometry.CalculatePolygonAreaXZ(points);
            m_cachedPolyStr = SafeZoneManager.PolygonToString(points);

            // A ZDO with no fuel key gets the local amount. Otherwise the stored fuel wins, so
            // saving a new shape never resets fuel.
            if (zdo.GetFloat(HashFuel, -1f) < 0f)
            {
                zdo.Set(HashFuel, m_fuelAmount);
            }
            else
            {
                m_fuelAmount = zdo.GetFloat(HashFuel, m_fuelAmount);
            }

            zdo.Set(HashPolyStr, m_cachedPolyStr);
            zdo.Set(HashArea, m_polygonArea);
            // Runs after the polygon and area are stored so that activity is judged with the new
            // shape and the zone is registered with it.
            CheckActiveState();
        }

        public void ClearPolygon()
        {
            EnsureOwnership();
            ZDO? zdo = m_nview?.GetZDO();
            if (zdo == null) return;
            // Fuel and no-cost are left untouched, so saving a new shape later can reactivate the
            // dome immediately.
            m_polygonXZ = null;
            m_cachedPolyStr = "";
            m_polygonArea = 0f;
            m_isActive = false;
            
            zdo.Set(HashPolyStr, "");
            zdo.Set(HashArea, 0f);
            zdo.Set(HashActive, false);
            
            // The zone is unregistered directly instead of through CheckActiveState, so no
            // deactivation sound plays.
            SafeZoneManager.UnregisterZone(zdo.m_uid);
        }

        public Vector2[]? GetPolygon() => m_polygonXZ;
        public float GetArea() => m_polygonArea;
        public float GetFuel() => m_fuelAmount;
        public bool IsActiveDome() => m_isActive;
        public bool IsNoCost() => m_isNoCost;
    }
}
