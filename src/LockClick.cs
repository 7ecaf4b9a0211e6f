/*
 * Declares the lock-toggle mouse options: off, middle click, Mouse4 or Mouse5.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PelveZa
{
    public enum LockClick
    {
        Disabled,
        MiddleClick,
        Mouse4,
        Mouse5
    }
}
