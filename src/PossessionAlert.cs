/*
 * Forces the mob's AIs and its networked alert flag on while the mob is possessed, then puts back
 * the values snapshotted at construction. Apply can run every tick, but it does nothing once
 * released or when this client does not own the view. Release runs once, and it restores the
 * values only if Apply took effect at least once.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PlayAsMob;

// Vanilla aggression includes both transient and replicated alert. Both are restored independently.
internal sealed class PossessionAlert
{
    /// <summary>
    /// A field reference to the private m_alerted flag on BaseAI.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, bool> Alerted = AccessTools.FieldRefAccess<BaseAI, bool>("m_alerted");

    private readonly ZNetView _view;
    private readonly BaseAI[] _ais;
    private readonly bool[] _originalAlerts;
    private readonly bool _originalNetworkAlert;
    private bool _applied, _released;

    internal PossessionAlert(ZNetView view, BaseAI[] ais)
    {
        _view = view;
        _ais = ais;
        // Matched to ais by index.
        _originalAlerts = ais.Select(ai => ai.IsAlerted()).ToArray();
        _originalNetworkAlert = view.GetZDO().GetBool(ZDOVars.s_alert);
    }

    internal void Apply()
    {
        if (_released || !_view || !_view.IsValid() || !_view.IsOwner()) return;
        _applied = true;
        foreach (BaseAI ai in _ais)
        {
            if (ai) Alerted(ai) = true;
        }
        _view.GetZDO().Set(ZDOVars.s_alert, true);
    }

    internal void Release()
    {
        if (_released) return;
        _released = true;
        // The object is marked released even when nothing is restored, so later Apply calls stay
        // inert.
        if (!_applied || !_view || !_view.IsValid() || !_view.IsOwner()) return;
        for (int i = 0; i < _ais.Length; i++)
        {
            if (_ais[i]) Alerted(_ais[i]) = _originalAlerts[i];
        }
        _view.GetZDO().Set(ZDOVars.s_alert, _originalNetworkAlert);
    }
}
