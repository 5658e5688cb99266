using System.Globalization;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickLedger.Tests;

/// <summary>
/// Opens the program's own pieces the way MainForm does: the store on a fresh data folder, and
/// MainForm itself on a fresh QuickLedgerData beside the exe, its private members reached by name.
/// </summary>
internal static class Open
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public static QuickLedgerIndexedDb FreshDb(out string dataDirectory)
    {
        dataDirectory = Path.Combine(Path.GetTempPath(), "quickledger-tests", Guid.NewGuid().ToString("N"));
        return new QuickLedgerIndexedDb(dataDirectory);
    }

    public static MainForm FreshForm()
    {
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickLedgerData");
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static T Get<T>(this MainForm form, string field) => (T)typeof(MainForm).GetField(field, Private)!.GetValue(form)!;

    public static object? Call(this MainForm form, string method, params object?[] args)
    {
        try { return typeof(MainForm).GetMethod(method, Private)!.Invoke(form, args); }
        catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
    }

    public static QuickLedgerIndexedDb Db(this MainForm form) => form.Get<QuickLedgerIndexedDb>("_db");

    /// <summary>Picks the combo entry whose caption starts with the given text, as a click would.</summary>
    public static void Pick(this ComboBox combo, string captionStart) =>
        combo.SelectedItem = combo.Items.Cast<object>().First(o => o.ToString()!.StartsWith(captionStart, StringComparison.Ordinal));

    /// <summary>Types text into a combo as a user would, so its TextUpdate handler runs.</summary>
    public static void Type(this ComboBox combo, string text)
    {
        combo.Text = text;
        combo.Raise("OnTextUpdate", EventArgs.Empty);
    }

    public static string[] Column(this DataGridView grid, string column) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value?.ToString() ?? "").ToArray();

    public static Customer Customer(this QuickLedgerIndexedDb db, string name) => db.GetAllCustomers().First(c => c.Name == name);

    public static Invoice Invoice(this QuickLedgerIndexedDb db, string number) => db.GetAllInvoices().First(i => i.InvoiceNumber == number);

    /// <summary>Raises a control event through its protected On… method, as a click or key would.</summary>
    public static void Raise(this Control control, string onEvent, EventArgs args) =>
        control.GetType().GetMethod(onEvent, Private, null, new[] { args.GetType() }, null)!.Invoke(control, new object[] { args });
}
