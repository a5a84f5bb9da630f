/*
 * Finds where the active spreadsheet cell sits on screen by asking a running Excel instance over
 * COM, converting the cell's point-based edges to screen pixels. A false result carries a short
 * diag tag naming the failing stage or exception type. COM is set up for the calling thread first,
 * and in every path the objects are released and the thread uninitialized afterwards.
 */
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
        diag = "com=unavailable";
        dynamic? app = null;
        dynamic? activeWindow = null;
        dynamic? activeCell = null;
        bool comOk = InitializeComForThread();
        try
        {
            app = GetActiveComObject("Excel.Application");
            if (app == null) return false;
            activeWindow = app.ActiveWindow;
            activeCell = app.ActiveCell;
            if (activeWindow == null || activeCell == null)
            {
                diag = "com=no-active-cell";
                return false;
            }
            var leftPt = Convert.ToDouble(activeCell.Left);
            var topPt = Convert.ToDouble(activeCell.Top);
            // Right and bottom edges are built in points, so each edge is mapped on its own; e.g.
            // Left 48 plus Width 64 gives 112.
            var rightPt = leftPt + Convert.ToDouble(activeCell.Width);
            var bottomPt = topPt + Convert.ToDouble(activeCell.Height);
            // The conversion takes whole points, so 48.6 is rounded to 49.
            var leftPx = Convert.ToDouble(activeWindow.PointsToScreenPixelsX((int)Math.Round(leftPt)));
            var topPx = Convert.ToDouble(activeWindow.PointsToScreenPixelsY((int)Math.Round(topPt)));
            var rightPx = Convert.ToDouble(activeWindow.PointsToScreenPixelsX((int)Math.Round(rightPt)));
            var bottomPx = Convert.ToDouble(activeWindow.PointsToScreenPixelsY((int)Math.Round(bottomPt)));
            // Math.Max keeps width and height at zero or more if mapped edges cross.
            rect = new Rect(
                leftPx,
                topPx,
                Math.Max(0, rightPx - leftPx),
                Math.Max(0, bottomPx - topPx));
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
            // The exception's type name becomes the tag, e.g. "com=COMException".
            diag = "com=" + ex.GetType().Name;
            return false;
        }
        finally
        {
            ReleaseComObject(activeCell);
            ReleaseComObject(activeWindow);
            ReleaseComObject(app);
            // Uninitializes only when this call's own initialization succeeded.
            if (comOk) CoUninitialize();
        }
    }
}
