using System.IO;
using UnityEngine;

namespace Streplay;

/// <summary>What we capture for one HUD element this sample. TMP_SubMeshUI is
/// deliberately skipped at collection time (its parent TMP_Text draws the whole
/// glyph string), so it never reaches here.</summary>
internal sealed class UiState
{
    public bool Visible;
    public Color32 Color;
    // String-table id of the sprite name. -1 = no sprite.
    public int Sprite = -1;
    // UI.Image.fillAmount for filled images, 1 for anything else.
    public float Fill = 1f;
    public string Text;         // Text/TMP_Text only
    public Vector2 Pos;
    public Vector2 Size;
    public Vector3 Scale = Vector3.one;
    public float RotZ;
    // CanvasGroup alpha. Set only for Group-kind visits.
    public float Alpha = 1f;

    public bool SameAs(UiState o, bool dynamic = false)
    {
        if (o == null || Visible != o.Visible) return false;
        // Two hidden states are equal whatever their other fields hold.
        if (!Visible) return true;
        // dynamic = element under a spawned container, tighter epsilon
        var posEps = dynamic ? 0.00005f * 0.00005f : 0.1f * 0.1f;
        // Color32 channels are bytes, so they are compared exactly.
        return Color.r == o.Color.r && Color.g == o.Color.g &&
               Color.b == o.Color.b && Color.a == o.Color.a &&
               Sprite == o.Sprite &&
               Mathf.Abs(Fill - o.Fill) < 1e-3f &&
               Text == o.Text &&
               (Pos - o.Pos).sqrMagnitude < posEps &&
               (Size - o.Size).sqrMagnitude < posEps &&
               (Scale - o.Scale).sqrMagnitude < 1e-6f &&
               Mathf.Abs(RotZ - o.RotZ) < 0.05f &&
               Mathf.Abs(Alpha - o.Alpha) < 2e-3f;
    }

    // Wire layout. Group sends only Alpha; Text adds the string.
    public void Write(BinaryWriter w, UiKind kind)
    {
        // Read must consume fields in exactly this order and under the same kind conditions. The
        // kind comes from the register record, not from this payload.
        w.Write(Visible);
        if (!Visible) return;
        if (kind == UiKind.Group) { w.Write(Alpha); return; }
        w.Write(Color.r); w.Write(Color.g); w.Write(Color.b); w.Write(Color.a);
        w.Write(Sprite); w.Write(Fill);
        if (kind == UiKind.Text) w.Write(Text ?? "");
        w.Write(Pos.x); w.Write(Pos.y); w.Write(Size.x); w.Write(Size.y);
        w.Write(Scale.x); w.Write(Scale.y); w.Write(Scale.z);
        w.Write(RotZ);
    }

    public static UiState Read(BinaryReader r, UiKind kind)
    {
        var s = new UiState { Visible = r.ReadBoolean() };
        if (!s.Visible) return s;
        // A Group state keeps the defaults for every field except Visible and Alpha.
        if (kind == UiKind.Group) { s.Alpha = r.ReadSingle(); return s; }
        s.Color = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        s.Sprite = r.ReadInt32(); s.Fill = r.ReadSingle();
        if (kind == UiKind.Text) s.Text = r.ReadString();
        s.Pos = new Vector2(r.ReadSingle(), r.ReadSingle());
        s.Size = new Vector2(r.ReadSingle(), r.ReadSingle());
        s.Scale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        s.RotZ = r.ReadSingle();
        return s;
    }
}
