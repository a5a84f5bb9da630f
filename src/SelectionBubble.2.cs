using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

using WinForms = System.Windows.Forms;

namespace CalbeRen.App;

public sealed partial class SelectionBubble : IDisposable
{
    /// <summary>Screen rect of the active spreadsheet cell, read over COM.</summary>
    private static bool TryReadExcelActiveCellRect(WinRect win, bool haveWin, out Rect rect, out string diag)
    {
        rect = Rect.Empty;
        // This reason stands when no running spreadsheet object is found.
        diag = "com=unavailable";
        dynamic? app = null;
        dynamic? act = null;
        dynamic? acell = null;
        bool comOk = InitializeComForThread();
        try
        {
            app = GetActiveComObject("Excel.Application");
            if (app == null) return false;
            act = ((dynamic)app).ActiveWindow;
            acell = ((dynamic)app).ActiveCell;
            if (act == null || acell == null)
            {
                diag = "com=no-active-cell";
                return false;
            }
            var pl = Convert.ToDouble(acell.Left);
            var pt = Convert.ToDouble(acell.Top);
            var pr = pl + Convert.ToDouble(acell.Width);
            var pb = pt + Convert.ToDouble(acell.Height);
            // Cell edges come back in points, so each corner is converted separately and the pixel
            // width is the difference, e.g. Left 48, Width 64 gives edges at 48 and 112 points.
            var ldx = Convert.ToDouble(act.PointsToScreenPixelsX((int)Math.Round(pl)));
            var ldy = Convert.ToDouble(act.PointsToScreenPixelsY((int)Math.Round(pt)));
            var rdx = Convert.ToDouble(act.PointsToScreenPixelsX((int)Math.Round(pr)));
            var rdy = Convert.ToDouble(act.PointsToScreenPixelsY((int)Math.Round(pb)));
            // A negative extent is clamped to zero size.
            rect = new Rect(
                ldx,
                ldy,
                Math.Max(0, rdx - ldx),
                Math.Max(0, rdy - ldy));
            if (!IsPlausibleSpreadsheetCellRect(rect, win, haveWin))
            {
                diag = "com=implausible";
                return false;
            }
            diag = "com=active-cell";
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type name becomes the reason.
            diag = "com=" + ex.GetType().Name;
            return false;
        }
        finally
        {
            ReleaseComObject(acell);
            ReleaseComObject(act);
            ReleaseComObject(app);
            // Uninitialize only when this call's COM initialization succeeded.
            if (comOk) CoUninitialize();
        }
    }
}
