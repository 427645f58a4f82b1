/*
 * Builds the seven UI fonts at sizes scaled by a factor, using the brand families when
 * BrandFonts.Ready and Segoe UI otherwise. Roles exposes them under fixed role names, and Dispose
 * releases them. The kit owns its fonts, so callers holding them from Roles must stop using them
 * after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class FontKit : IDisposable
    {
        public readonly float Scale;
        public readonly bool Brand;
        public readonly Font Title, Section, Number, Body, Caption, Button, Placeholder;

        public FontKit(float k)
        {
            Scale = k;
            // Records whether the brand fonts were ready at construction time. Make checks the
            // same flag, so the two agree unless it changes during construction.
            Brand = BrandFonts.Ready;
            Title = Make(BrandFonts.Regular, 22f, FontStyle.Bold, k);
            Section = Make(BrandFonts.SemiBold, 12f, FontStyle.Regular, k);
            Number = Make(BrandFonts.SemiBold, 20f, FontStyle.Regular, k);
            Body = Make(BrandFonts.Regular, 12f, FontStyle.Regular, k);
            Caption = Make(BrandFonts.Regular, 11f, FontStyle.Regular, k);
            Button = Make(BrandFonts.SemiBold, 12f, FontStyle.Regular, k);
            Placeholder = Make(BrandFonts.Regular, 12f, FontStyle.Regular, k);
        }

        private static Font Make(FontFamily family, float pt, FontStyle style, float k)
        {
            // Points convert to pixels at 96 DPI, then scale. For example, 12 pt at k = 1.5 gives
            // 12 × 96 / 72 × 1.5 = 24 px.
            var px = pt * 96f / 72f * k;
            if (BrandFonts.Ready && family != null) return new Font(family, px, style, GraphicsUnit.Pixel);
            // The fallback keeps Bold and maps every other style to Regular.
            return new Font("Segoe UI", px, style == FontStyle.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public IEnumerable<KeyValuePair<string, Font>> Roles()
        {
            yield return new KeyValuePair<string, Font>("title", Title);
            yield return new KeyValuePair<string, Font>("section", Section);
            yield return new KeyValuePair<string, Font>("number", Number);
            yield return new KeyValuePair<string, Font>("body", Body);
            yield return new KeyValuePair<string, Font>("caption", Caption);
            yield return new KeyValuePair<string, Font>("button", Button);
            yield return new KeyValuePair<string, Font>("placeholder", Placeholder);
        }

        public void Dispose()
        {
            // Disposes every font the constructor created.
            foreach (var f in new[] { Title, Section, Number, Body, Caption, Button, Placeholder })
                f.Dispose();
        }
    }

}
