/*
 * Implements an in-game wardrobe menu, toggled with F8, for picking the local player's model, a
 * global fallback and per-teammate fallbacks, plus a camera settings panel. Update runs every
 * frame: it opens or closes the menu, keeps the cursor free while open, fingerprints session state
 * to detect changes, and either rebuilds the Board from scratch or polls the existing one. Drawing
 * is immediate-mode: every click handler changes fields and sets dirty, and the whole board is
 * disposed and redrawn on the next Update. Choices are written into the session's preferences and
 * reported through Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravoTix.VRMAvatarMod.Models;
using UnityEngine;
using UnityEngine.InputSystem;
namespace DravoTix.VRMAvatarMod.UI;

internal sealed class Wardrobe(Session session) : IDisposable
{
    enum Target { Mine, Default, Peer }
    /// <summary>
    /// Option rows shown per page in the middle column; teammates are paged separately, three at a
    /// time.
    /// </summary>
    const int PageSize = 5;

    Target target;
    ulong peer;
    /// <summary>
    /// Model id being previewed, not yet committed. Null means a teammate follows the global
    /// fallback, and an empty string means the game's own character.
    /// </summary>
    string selected = "";
    int page, peerPage;
    Board? board;
    /// <summary>
    /// locker mirrors the game's customizables menu, which gets a small F8 button. dirty forces a
    /// full board rebuild. ownsCursor records whether opening took over the cursor, so Close knows
    /// whether to restore it.
    /// </summary>
    bool open, locker, dirty = true, wasVisible, hadCursorPermission, ownsCursor, cameraPanel;
    CursorLockMode previousLock;
    PlayerManager? local;
    /// <summary>
    /// Hash of the session state the layout depends on, compared each frame to detect changes that
    /// need a redraw.
    /// </summary>
    int lastLayout;
    /// <summary>
    /// Catalog instance the current selection was computed against; a new instance means the model
    /// list was replaced.
    /// </summary>
    Catalog? visibleCatalog;
    public bool IsOpen => open;
    Selections Settings => session.Prefs;
    bool Zh => Settings.Language is "zh";
    string L(string english, string chinese) => Zh ? chinese : english;
    Peer? CurrentPeer => session.Peers.FirstOrDefault(p => p.Id == peer);
    /// <summary>
    /// For a teammate with no entry in Players this yields null, which the option list shows as
    /// "Use default".
    /// </summary>
    string? ActiveChoice => target switch
    {
        Target.Mine => Settings.Mine,
        Target.Default => Settings.Default,
        _ => Settings.Players.TryGetValue(peer, out var value) ? value : null
    };

    public void Update()
    {
        var client = ClientPlayer.Instance;
        var player = client ? client.playerMan : null!;
        var menu = player && player.customizablesMenuOpen;
        // Closes the menu if it was opened from the customizables menu and that menu has since
        // closed, or if the local player object changed, for example after a scene reload.
        if (open && ((locker && !menu) || local != player))
        {
            Close();
        }

        // Entering or leaving the customizables menu changes which board is shown, so a rebuild is
        // forced.
        if (menu != locker)
        {
            locker = menu;
            dirty = true;
        }

        var keyboard = Keyboard.current;
        if (keyboard is not null && keyboard.f8Key.wasPressedThisFrame)
        {
            if (open)
            {
                Close();
            }
            else
            {
                Open(player);
            }
        }
        else if (open && keyboard is not null && keyboard.escapeKey.wasPressedThisFrame)
        {
            Close();
        }

        if (open)
        {
            // The cursor is forced free on every frame while open, because other code may lock or
            // hide it between frames.
            if (ownsCursor)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // A teammate who left the lobby can no longer be edited, so focus falls back to the
            // default fallback row.
            if (target == Target.Peer && CurrentPeer is null)
            {
                Focus(Target.Default);
            }

            // A replaced catalog can invalidate the selection and page, so Focus re-reads the
            // active choice for the same target.
            if (!ReferenceEquals(visibleCatalog, session.Library))
            {
                visibleCatalog = session.Library;
                Focus(target, peer);
            }

            // Only these values affect what the board shows. Hashing them avoids redrawing on
            // every frame while still catching a teammate joining, renaming or changing their
            // announced model.
            var layout = new HashCode();
            layout.Add(session.Library);
            layout.Add(session.Scanning);
            layout.Add(session.Sync.Connected);
            layout.Add(session.LobbyDisabled);
            layout.Add(session.PlayersDisabled);
            layout.Add(session.Unresolved);
            layout.Add(session.LastError);
            foreach (var peer in session.Peers)
            {
                layout.Add(peer.Id);
                layout.Add(peer.Label);
                layout.Add(peer.Announced);
                layout.Add(peer.Shown);
            }
            var current = layout.ToHashCode();
            if (current != lastLayout)
            {
                dirty = true;
                lastLayout = current;
            }
        }

        // A board that is no longer Alive is rebuilt even without changes. The early return skips
        // Poll on the frame a new board is created.
        if (dirty || board is not null && !board.Alive)
        {
            board?.Dispose();
            board = null;
            dirty = false;
            if (open)
            {
                Draw();
            }
            else if (locker)
            {
                // While only the customizables menu is open, a small board holding a single F8
                // button is shown instead of the full menu.
                board = new(1200, 720, false);
                board.Button(L("F8   MODELS", "F8   角色模型"), 1200 - 216, 22, 183, 44, () => Open(player), true);
            }
            return;
        }

        board?.Poll();
    }

    void Open(PlayerManager player)
    {
        local = player;
        previousLock = Cursor.lockState;
        wasVisible = Cursor.visible;
        // The cursor is only taken over when the customizables menu is not open and the player is
        // not paused. Otherwise the existing cursor state is left alone, and Close restores
        // nothing.
        ownsCursor = !locker && (!player || !player.paused);
        if (ownsCursor && local)
        {
            // The player's previous lock permission is saved so Close can put it back, rather than
            // always clearing it.
            hadCursorPermission = local!.dontAllowLockCursor;
            local!.dontAllowLockCursor = true;
        }
        open = true;
        cameraPanel = false;
        peerPage = 0;
        // Each opening starts on the player's own model, with the camera panel hidden and the
        // teammate list on its first page.
        Focus(Target.Mine);
    }

    void Close()
    {
        // Cursor state is only restored if this menu changed it. dirty is still set, so the F8
        // button board can reappear if the customizables menu is open.
        if (open && ownsCursor)
        {
            if (local)
            {
                local!.dontAllowLockCursor = hadCursorPermission;
            }

            Cursor.lockState = previousLock;
            Cursor.visible = wasVisible;
        }

        open = false;
        local = null;
        dirty = true;
    }

    void Focus(Target next, ulong id = 0)
    {
        target = next;
        peer = id;
        // The null-forgiving operator covers a teammate without an override, where selected
        // becomes null on purpose.
        selected = ActiveChoice!;
        var options = Options();
        // IndexOf returns -1 when the choice is not in the list, for example a model that is no
        // longer in the catalog. Math.Max turns that into the first page. An index of 7 gives page
        // 7 / 5 = 1.
        page = Math.Max(0, options.IndexOf(selected)) / PageSize;
        dirty = true;
    }

    /// <summary>
    /// Returns the choices for the current target: null (follow default) only for a teammate, then
    /// the game original (""), then every catalog model id.
    /// </summary>
    List<string?> Options()
    {
        var list = new List<string?>();
        if (target == Target.Peer)
        {
            list.Add(null);
        }
        list.Add("");
        list.AddRange(session.Library.Models.Select(m => m.ModelId));
        return list;
    }

    void Commit()
    {
        if (target == Target.Mine)
        {
            Settings.Mine = selected;
        }
        else if (target == Target.Default)
        {
            Settings.Default = selected;
        }
        else
        {
            // Choosing "Use default" for a teammate removes the override entirely instead of
            // storing null.
            if (selected is null)
            {
                Settings.Players.Remove(peer);
            }
            else
            {
                Settings.Players[peer] = selected;
            }
        }

        Save();
    }

    /// <summary>
    /// Reports the change to the session and forces a redraw, so the new state shows on the next
    /// frame.
    /// </summary>
    void Save()
    {
        session.Changed();
        dirty = true;
    }

    string Name(string? modelId)
    {
        if (modelId is null)
        {
            return L("Use default", "跟随全局");
        }

        if (modelId.Length is 0)
        {
            return L("Game original", "游戏原版");
        }

        // An id with no catalog entry is still shown, prefixed with "Missing", so the choice stays
        // recognisable.
        return session.Library.Find(modelId)?.Info.Name ?? L("Missing ", "本地缺少 ") + modelId;
    }

    void DrawCamera(Board b)
    {
        var settings = Settings.Camera;
        b.Label(L("CAMERA", "视角设置"), 32, 105, 210, 40, 21, Board.Cream, TextAnchor.MiddleLeft, true);
        b.Button(L("Back to models", "返回模型选择"), 20, 159, 220, 46, () =>
        {
            cameraPanel = false;
            dirty = true;
        });
        b.Label(L("View mode", "视角模式"), 290, 104, 400, 36, 20, Board.Cream, TextAnchor.MiddleLeft, true);
        // Lays out the three view-mode buttons 138 units apart. The button for the current mode is
        // drawn highlighted.
        void Mode(int i, ViewMode mode, string name)
        {
            b.Button(name, 290 + i * 138, 151, 128, 46, () =>
            {
                settings.Mode = mode;
                Save();
            }, settings.Mode == mode);
        }

        Mode(0, ViewMode.First, L("First person", "第一人称"));
        Mode(1, ViewMode.Rear, L("Behind", "第三人称背面"));
        Mode(2, ViewMode.Front, L("Front", "第三人称正面"));
        // Each button computes its new value from the value captured when the board was drawn.
        // This is correct because Save forces a redraw that captures the new value. With a
        // distance of 3.0 and a step of 0.2, minus stores 2.8, and the next press starts from 2.8.
        void Amount(int y, string label, float value, float step, Action<float> set)
        {
            b.Label(label, 290, y, 183, 42, 17, Board.Cream, TextAnchor.MiddleLeft);
            b.Button("−", 476, y, 42, 42, () =>
            {
                set(value - step);
                Save();
            });
            b.Label($"{value:0.0} m", 518, y, 134, 42, 18, Board.Mint, TextAnchor.MiddleCenter);
            b.Button("+", 652, y, 42, 42, () =>
            {
                set(value + step);
                Save();
            });
        }

        Amount(234, L("Distance", "镜头距离"), settings.Distance, .2F, v => settings.Distance = v);
        Amount(296, L("Left / right", "左右偏移"), settings.Shoulder, .1F, v => settings.Shoulder = v);
        Amount(358, L("Height", "高度偏移"), settings.Height, .1F, v => settings.Height = v);
        b.Button(settings.Remember ? L("Remember view   ON", "记住视角   开") : L("Remember view   OFF", "记住视角   关"), 290, 446, 404, 46, () =>
        {
            settings.Remember = !settings.Remember;
            Save();
        }, settings.Remember);
        b.Button(L("Reset camera position", "重置镜头位置"), 290, 511, 404, 46, () =>
        {
            settings.Reset();
            Save();
        });
        b.Label(L("WHILE PLAYING", "操作说明"), 754, 108, 330, 36, 16, Board.Gold, TextAnchor.MiddleLeft, true);
        b.Label(L("F5   Cycle views\n\nWheel   Zoom\n\nHold Alt and move the mouse to look around. Release to return.\n\nThe game controls the camera during special interactions and spectating.",
            "F5   切换视角\n\n滚轮   调整距离\n\n按住 Alt 并移动鼠标可环视，松开后回到跟随视角。\n\n特殊交互及观战时由游戏控制镜头。"), 754, 163, 316, 370, 17, Board.Cream, TextAnchor.UpperLeft, false, true);
        b.Label(L("Camera changes are local. Close F8 to play.", "视角仅对自己生效。关闭 F8 后继续游戏。"), 28, 596, 1040, 36, 16, Board.Muted);
    }

    void Draw()
    {
        // The main board is 88 by 72 units smaller than the 1200 by 720 layout used for the F8
        // button board.
        var b = board = new(1200 - 88, 720 - 72, true);
        b.Box(0, 0, 1200 - 88, 720 - 72, Board.Ink);
        b.Box(0, 0, 1200 - 88, 4, Board.Gold);
        b.Box(0, 4, 1200 - 88, 76, Board.Panel);
        b.Box(26, 26, 8, 32, Board.Gold); b.Box(38, 26, 8, 21, Board.Gold); b.Box(50, 26, 8, 32, Board.Gold);
        b.Label("DRAVOTIX", 74, 10, 315, 26, 14, Board.Gold, TextAnchor.MiddleLeft, true);
        b.Label("VRM AVATAR MOD", 73, 30, 315, 40, 25, Board.Cream, TextAnchor.MiddleLeft, true);
        b.Label(session.Sync.Connected ? L("STEAM LOBBY", "Steam 大厅已连接") : L("LOCAL", "本地模式"), 397, 21, 154, 40, 14, session.Sync.Connected ? Board.Mint : Board.Muted, TextAnchor.MiddleRight, true);
        b.Button(Settings.Share ? L("Share ID   ON", "同步标识   开") : L("Share ID   OFF", "同步标识   关"), 570, 22, 156, 40, () =>
        {
            Settings.Share = !Settings.Share;
            Save();
        });
        b.Button(Zh ? "English" : "中文", 736, 22, 92, 40, () =>
        {
            Settings.Language = Zh ? "en" : "zh";
            Save();
        });
        b.Button(session.Scanning ? L("Scanning", "扫描中") : L("Refresh", "重新扫描"), 838, 22, 115, 40, session.Refresh);
        b.Button(L("Close  F8", "关闭  F8"), 963, 22, 124, 40, Close);
        b.Box(261, 96, 1, 483, Board.Line);
        b.Box(726, 96, 1, 483, Board.Line);
        // The camera panel replaces all three columns and the footer but keeps the header bar.
        if (cameraPanel)
        {
            DrawCamera(b);
            return;
        }

        DrawPlayers(b);
        DrawOptions(b);
        DrawDetails(b);
        b.Box(0, 597, 1200 - 88, 1, Board.Line);
        // The footer shows one message. Later assignments override earlier ones, so the priority
        // from lowest to highest is: the target hint, unmatched players, the first catalog issue,
        // the first ID conflict, the last error, lobby sync disabled, player binding disabled.
        var what = target == Target.Mine
            ? L("Shares your match slot and model ID only. Matching IDs use your local version.", "仅同步本局角色编号和模型 ID。队友装有相同 ID 的模型时，会看到自己电脑上的版本。")
            : L("Local only. A matching model always takes priority over your fallback.", "仅对你生效。若本地存在队友正在使用的模型，优先显示该模型。");
        if (session.Unresolved > 0)
        {
            what = L("Unmatched players use the global fallback, then the game original. Check mod versions and sharing.", "未匹配的队友先用全局回退，再用原版。请确认双方版本一致并开启同步。");
        }
        // Conflicts on their own do not set the red error colour.
        var error = session.LastError.Length > 0 || session.Library.Issues.Count > 0 || session.LobbyDisabled || session.PlayersDisabled;
        if (session.PlayersDisabled)
        {
            what = L("Player binding unavailable. Check BepInEx/LogOutput.log before restarting.", "角色绑定不可用。请在重启前查看 BepInEx/LogOutput.log。");
        }
        else if (session.LobbyDisabled)
        {
            what = L("Lobby sync unavailable. Local models still work. Check BepInEx/LogOutput.log.", "大厅同步不可用，仍可使用本地模型。请查看 BepInEx/LogOutput.log。");
        }
        else if (session.LastError.Length > 0)
        {
            what = session.LastError;
        }
        else if (session.Library.Conflicts.Count > 0)
        {
            what = L("Duplicate ID · Keep one file and refresh · ", "ID 冲突，请只保留一份文件后重新扫描 · ") + session.Library.Conflicts[0];
        }
        else if (session.Library.Issues.Count > 0)
        {
            what = session.Library.Issues[0];
        }
        // CurrentPeer is non-null here because Update refocuses on the default fallback when the
        // teammate is gone.
        var announced = target == Target.Peer ? CurrentPeer!.Announced : selected;
        // When there is no error and a model id is known, the message line moves up and shrinks so
        // a second line can show that id.
        var identity = !error && announced is { Length: > 0 };
        b.Label(what, 25, identity ? 598 : 605, 1200 - 325, identity ? 24 : 34, 15, error ? Board.Red : Board.Muted, TextAnchor.MiddleLeft, false, false);
        if (identity)
        {
            b.Label((target == Target.Peer ? L("Peer model ID   ", "队友模型 ID   ") : L("Model ID   ", "模型 ID   ")) + announced, 25, 621, 1200 - 142, 22, 12, Board.Mint, TextAnchor.MiddleLeft, false, false);
        }
        b.Label(L("LOCAL FILES   ", "本地文件   ") + session.Library.Models.Count, 1200 - 294, 605, 180, 34, 14, Board.Muted, TextAnchor.MiddleRight, true);
    }

    void DrawPlayers(Board b)
    {
        void Person(float y, string title, string value, Target which, ulong id = 0)
        {
            // The own-model and default-fallback rows pass id 0, which matches because Focus
            // stores 0 for those targets.
            var active = which == target && id == peer;
            b.Hit(18, y, 226, 60, () => Focus(which, id), active ? Board.Active : Board.Panel, Board.Hover);
            if (active)
            {
                b.Box(18, y, 4, 60, Board.Gold);
            }

            b.Label(title, 33, y + 4, 198, 27, 17, Board.Cream, TextAnchor.MiddleLeft, true);
            b.Label(value, 33, y + 29, 198, 25, 14, active ? Board.Mint : Board.Muted);
        }

        b.Label(L("YOUR APPEARANCE", "我的外观"), 24, 94, 211, 32, 14, Board.Muted, TextAnchor.MiddleLeft, true);
        Person(132, L("My model", "我的模型"), Name(Settings.Mine), Target.Mine);
        b.Button(L("Camera   F5", "视角设置   F5"), 18, 552, 226, 35, () =>
        {
            cameraPanel = true;
            dirty = true;
        });

        b.Label(L("MISSING MODELS", "缺失模型时显示"), 24, 204, 220, 32, 14, Board.Muted, TextAnchor.MiddleLeft, true);
        Person(241, L("Default fallback", "全局回退"), Name(Settings.Default), Target.Default);
        var all = session.Peers;
        // Teammates are paged three at a time, with at least one page. For example, 7 teammates
        // give (7 + 2) / 3 = 3 pages, and 0 teammates still give 1.
        var pages = Math.Max(1, (all.Count + 2) / 3);
        // If teammates leave, the page index is pulled back so the page is never past the end.
        peerPage = Math.Min(peerPage, pages - 1);
        var start = peerPage * 3;
        b.Label(L("TEAMMATES", "队友") + "   " + all.Count, 24, 312, 148, 32, 14, Board.Muted, TextAnchor.MiddleLeft, true);
        if (pages > 1)
        {
            // Adding pages - 1 before the modulo wraps backwards without going negative: from page
            // 0 of 3 it moves to page 2.
            b.Button("<", 174, 314, 31, 28, () => { peerPage = (peerPage + pages - 1) % pages; dirty = true; });
            b.Button(">", 211, 314, 31, 28, () => { peerPage = (peerPage + 1) % pages; dirty = true; });
        }
        var y = 351;
        foreach (var player in all.Skip(start).Take(3))
        {
            // A teammate is marked as using a fallback when they announced a model that is either
            // missing from the local catalog or failed to load.
            var fallback = player.Announced != "" && (!session.Library.Has(player.Announced) || session.Failed.Contains(player.Announced));
            Person(y, string.IsNullOrWhiteSpace(player.Label) ? player.Id.ToString() : player.Label, (fallback ? L("Fallback · ", "回退 · ") : "") + Name(player.Shown), Target.Peer, player.Id);
            y += 68;
        }
        if (all.Count == 0)
        {
            b.Label(L("Teammates appear here during a shift.", "进入联机班次后，可在此为每位队友指定回退模型。"), 25, 351, 204, 100, 16, Board.Muted, TextAnchor.UpperLeft, false, true);
        }
    }
    void DrawOptions(Board b)
    {
        var list = Options();
        // This is ceiling division. A teammate target with 7 models has 9 options (null, "", 7
        // ids), which gives (9 + 4) / 5 = 2 pages.
        var pages = (list.Count + PageSize - 1) / PageSize;
        // The option list may have shrunk since the last draw, so the page is clamped. A selection
        // that is no longer listed falls back to the game original.
        page = Math.Clamp(page, 0, pages - 1);
        if (!list.Contains(selected))
        {
            selected = "";
        }

        var headline = target == Target.Mine ? L("Choose your model", "选择我的模型")
            : target == Target.Default ? L("Default fallback", "选择全局回退模型")
            : L("Fallback · ", "个人回退 · ") + CurrentPeer!.Label;
        b.Label(headline, 285, 94, 425, 44, 23, Board.Cream, TextAnchor.MiddleLeft, true);
        var status = target == Target.Peer ? "Steam " + peer + "   /   " + Name(CurrentPeer!.Announced) : L("Current · ", "已选择 · ") + Name(ActiveChoice);
        b.Label(status, 286, 134, 416, 28, 15, Board.Muted);
        // Paging wraps in both directions and moves the selection to the first entry of the new
        // page, so the details column always matches a visible row.
        void Move(int by)
        {
            page = (page + by + pages) % pages;
            selected = list[page * PageSize];
            dirty = true;
        }
        // The last page can hold fewer than PageSize rows, so the loop also stops at the end of
        // the list.
        for (var row = 0; row < PageSize && page * PageSize + row < list.Count; row++)
        {
            var key = list[page * PageSize + row];
            var entry = session.Library.Find(key);
            var y = 174 + row * 72;
            var active = selected == key;
            b.Hit(283, y, 421, 64, () =>
            {
                selected = key;
                dirty = true;
            }, active ? Board.Active : Board.Panel, Board.Hover);
            if (active)
            {
                b.Box(283, y, 4, 64, Board.Gold);
            }

            // The fallback glyph is "=" for "Use default", "G" for any id without a catalog entry,
            // and "#" otherwise.
            b.Portrait(entry, 295, y + 8, 48, key is null ? "=" : entry is null ? "G" : "#");
            b.Label(Name(key), 357, y + 5, 240, 29, 18, Board.Cream, TextAnchor.MiddleLeft, true);
            // The subtitle shows the global fallback's name for "Use default", the game title for
            // the original or an unknown id, and the id itself for a catalog model.
            b.Label(entry is null ? key is null ? Name(Settings.Default) : "DravoTix" : key, 357, y + 33, 248, 24, 14, Board.Muted, TextAnchor.MiddleLeft);
            if (key == ActiveChoice)
            {
                b.Label(L("IN USE", "已选"), 606, y + 14, 84, 36, 14, Board.Mint, TextAnchor.MiddleRight, true);
            }
        }

        if (session.Library.Models.Count == 0 && !session.Scanning)
        {
            b.Label(L("Put .vrm files in the game folder under\nDravoTix-VRMAvatarMod/Models\nThen press Refresh.",
                "在游戏目录下的以下文件夹放入 .vrm 文件\nDravoTix-VRMAvatarMod/Models\n然后点击“重新扫描”。"), 289, 337, 397, 100, 17, Board.Muted, TextAnchor.UpperLeft, false, true);
        }

        if (pages > 1)
        {
            b.Button("<", 284, 537, 54, 36, () => Move(-1));
            b.Label($"{page + 1}  /  {pages}", 341, 537, 302, 36, 16, Board.Muted, TextAnchor.MiddleCenter);
            b.Button(">", 650, 537, 54, 36, () => Move(1));
        }
    }

    void DrawDetails(Board b)
    {
        var entry = session.Library.Find(selected);
        b.Portrait(entry, 780, 101, 280, selected is null ? "=" : entry is null ? "G" : "#");
        b.Label(Name(selected), 754, 389, 332, 37, 22, Board.Cream, TextAnchor.MiddleLeft, true);
        // Empty author or version fields are dropped, so a model with only an author shows no
        // trailing separator.
        var credit = entry is null ? selected is null ? Name(Settings.Default) : "DravoTix"
            : string.Join("   /   ", new[] { entry.Info.Author, entry.Info.Version }.Where(x => x.Length > 0));
        b.Label(credit, 754, 424, 330, 27, 15, Board.Mint);
        if (entry is not null)
        {
            b.Label(entry.Info.Triangles.ToString("N0") + L(" tris   ·   ", " 三角面   ·   ") + entry.Info.Draws.ToString() + L(" sections", " 子网格"), 754, 450, 330, 26, 15, Board.Muted);
            b.Label(entry.Info.Description, 754, 479, 330, 46, 15, Board.Muted, TextAnchor.UpperLeft, false, true);
        }
        else
        {
            b.Label(selected is null ? L("Follow your default if this teammate's model is missing.", "缺少这位队友的模型时，跟随你的全局回退设置。")
                : L("Use the original in-game character.", "显示游戏自带的角色外观。"), 754, 459, 325, 63, 16, Board.Muted, TextAnchor.UpperLeft, false, true);
        }

        // A failed load takes precedence over the "Selected" state. For a teammate following the
        // default, selected and ActiveChoice are both null, which counts as already selected.
        if (selected is not null && session.Failed.Contains(selected))
        {
            b.Label(L("Load failed · refresh to retry", "加载失败，请重新扫描"), 755, 532, 328, 47, 16, Board.Red, TextAnchor.MiddleCenter, true);
        }
        else if (selected == ActiveChoice)
        {
            b.Box(753, 532, 333, 47, Board.Tile);
            b.Label(L("Selected", "已选择"), 753, 532, 333, 47, 17, Board.Mint, TextAnchor.MiddleCenter, true);
        }
        else
        {
            b.Button(target == Target.Mine ? L("Wear this model", "使用这个模型") : L("Set fallback", "设为回退选项"), 753, 532, 333, 47, Commit, true);
        }
    }

    /// <summary>
    /// Close runs first so any cursor change is restored before the board is released.
    /// </summary>
    public void Dispose()
    {
        Close();
        board?.Dispose();
        board = null;
    }
}
