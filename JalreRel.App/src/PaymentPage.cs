/*
 * Implements the licence payment screen, which has two views. One is a form for choosing a plan, a
 * payment method and invoice details; the other shows the current order's payment instructions or
 * its final state. Reload rebuilds every control from the page's fields each time it runs. Plan,
 * method and typed values are therefore mirrored into fields by change handlers, so they survive a
 * redraw. Starting a payment stores the order and arms a four-second timer. The timer and the
 * manual check both go through CheckStatusAsync, which redraws only when the order's status
 * changes. Outside demo mode, a pending order is saved and restored on the next visit.
 */
using System.Diagnostics;
using System.Linq;
using JalreRel.Core;

namespace JalreRel.App;

/// <summary>Pagamento de licença (ifthenpay via o API). O pedido arranca ao tocar Pagar.
/// Verificação do estado manual + polling a 4 s.</summary>
public sealed class PaymentPage : Page
{
    /// <summary>
    /// Plan and method catalogue fetched once by Reload. It stays cached until the page is
    /// disposed.
    /// </summary>
    private PayOptions? opts;
    /// <summary>
    /// Once set, this blocks further option fetches until the retry button clears it.
    /// </summary>
    private string? loadError;
    /// <summary>
    /// When this is non-null, Reload shows the order view instead of the form.
    /// </summary>
    private PayOrder? order;
    /// <summary>
    /// True when the order came from storage (or the "restaurado" demo). It only controls the
    /// banner about an unfinished payment.
    /// </summary>
    private bool restored;
    /// <summary>
    /// False in demo mode, so nothing is read from or written to PendingPaymentStore.
    /// </summary>
    private readonly bool persist;

    /// <summary>
    /// User choices kept across redraws. Null means no choice has been made yet, so defaults are
    /// applied.
    /// </summary>
    private string? selPlan, selMethod;
    private string? fNif, fName, fEmail, fPhone, fAddr;
    private string? formError;
    private bool starting;

    /// <summary>
    /// Prefers the machine id that the main form already reports, and only computes one when that
    /// status entry is missing.
    /// </summary>
    private string DeviceId => Main.Status?["machineId"]?.ToString() ?? (LicenceService.ComputeMachineId());
    /// <summary>
    /// Builds a new client on every access, over one shared HttpClient. The base address can be
    /// overridden by a non-empty DC2C_PAY_BASE environment variable.
    /// </summary>
    private LicencePaymentClient Client =>
        new(PayHttp, "jalrerel", DeviceId,
            Environment.GetEnvironmentVariable("DC2C_PAY_BASE") is { Length: > 0 } ovr
                ? ovr : "https://licencas.vendor.example/api/licence/payments/");

    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and can touch controls and fields
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 4000 };
    static readonly System.Net.Http.HttpClient PayHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    public PaymentPage(MainForm m) : base(m, "Pagar licença", "DC2 Inventory Connector · licença por empresa")
    {
        // --pay-demo: demo não toca estado persistente
        var demo = Environment.GetCommandLineArgs()
            .SkipWhile(a => a != "--pay-demo").Skip(1).FirstOrDefault();
        // Takes the argument that follows the flag. For example, "--pay-demo mb" gives "mb" and
        // persist false; without the flag, demo is null and persist is true.
        persist = demo == null;
        order = demo switch
        {
            "mb" => new PayOrder(true, "", "D64000000000042", "pending", "multibanco", "184.50", "11249", "123456789", "2026-12-07"),
            "mbway" => new PayOrder(true, "", "D64000000000043", "pending", "mbway", "18.45", "", "", "", PaymentUrl: ""),
            "cartao" => new PayOrder(true, "", "D64000000000044", "pending", "ccard", "184.50", "", "", "", PaymentUrl: "https://pay.example.test/cc/abc"),
            "pago" => new PayOrder(true, "", "D64000000000042", "paid", "multibanco", "184.50", "11249", "123456789", "2026-12-07", ValidUntil: "2027-12-04"),
            "restaurado" => new PayOrder(true, "", "D64000000000042", "pending", "multibanco", "184.50", "11249", "123456789", "2026-12-07"),
            _ => null
        };
        // Only the "restaurado" demo shows the unfinished-payment banner, even though its order
        // matches the "mb" one.
        restored = demo == "restaurado";
        poll.Tick += async (_, _) =>
        {
            // Stops itself once there is no order or the order has left "pending", so a finished
            // order never keeps polling.
            if (order is not { Status: "pending" }) { poll.Stop(); return; }
            await CheckStatusAsync();
        };
        // Disposes the timer along with the page.
        Disposed += (_, _) => poll.Dispose();
    }

    static string Eur(string v) => PayText.Eur(v);

    /// <summary>
    /// Asks the API for the order's status and applies it only when it differs from the current
    /// one. An unchanged result causes no redraw, which the manual check relies on to detect "not
    /// yet paid".
    /// </summary>
    private async Task CheckStatusAsync()
    {
        // Nothing to check while the form is shown.
        if (order == null) return;
        try
        {
            var o = await Client.StatusAsync(order.OrderId);
            if (o.Status == "") return; // erro transitório
            // Same status means no state change, no save and no redraw.
            if (o.Status == order.Status) return;
            order = o;
            restored = false;
            // Only a still-pending order is kept in storage. A paid, failed, expired or cancelled
            // order clears it, so it is not restored later.
            if (persist) PendingPaymentStore.Save(o.Status == "pending" ? o : null);
            if (o.Status != "pending")
            {
                poll.Stop();
                // After payment, asks the backend to re-check the licence and refreshes the main
                // form before redrawing this page; a failure there still lets the page redraw.
                if (o.Status == "paid") { try { await Api.Post("licence/check"); await Main.Refresh(); } catch { } }
            }
            await Reload();
        }
        catch { /* silencioso; manual refresh seguinte */ }
    }

    /// <summary>
    /// Ensures the options are loaded and restores a saved pending order, then clears and rebuilds
    /// the page. The order view takes precedence, then the load error, then the form.
    /// </summary>
    public override async Task Reload()
    {
        if (opts == null && loadError == null)
        {
            try { opts = await Client.OptionsAsync(); }
            catch (FriendlyException ex) { loadError = $"{ex.Message} {ex.Fix}"; }
        }

        if (order == null && persist)
        {
            var pend = PendingPaymentStore.Load();
            // The first status check is started without awaiting it, so the stored order renders
            // immediately and updates when the answer arrives.
            if (pend != null) { order = pend; restored = true; poll.Start(); _ = CheckStatusAsync(); }
        }

        SuspendLayout();
        Clear();
        // Content width inside the page margins, used for wrapped text and boxes.
        int w = W - 40;

        // ResumeLayout must be paired with the SuspendLayout above on every return path.
        if (order != null) { ShowOrder(w); ResumeLayout(); return; }

        if (loadError != null)
        {
            Add(Ui.Box(loadError, Ui.Error, Ui.ErrorBg, W, "✕"));
            // Clearing the error lets the next Reload try OptionsAsync again.
            Add(Ui.Btn("Tentar de novo", true, (_, _) => { loadError = null; Fire(Reload); }));
            ResumeLayout(); return;
        }

        // Reaching this point means the fetch did not record an error, so the options are taken as
        // present.
        var o = opts!;
        if (!o.Enabled)
            Add(Ui.Box((o.Message != "" ? o.Message : "Pagamento no programa ainda não disponível.")
                + " Pode continuar a usar o período de teste; para ativar já, contacte licencas@vendor.example com o ID deste PC.", Ui.Warn, Ui.WarnBg, W, "!"));

        // plano
        var pc = Ui.Card(W);
        pc.Body.Controls.Add(Ui.L("1. Plano (por empresa)", Ui.FH, Ui.Navy, bold: true));
        var grid = new System.Windows.Forms.TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, ColumnCount = 4,
            Margin = new System.Windows.Forms.Padding(0, 4, 0, 4), BackColor = System.Drawing.Color.Transparent
        };
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 230));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 110));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150));
        grid.Controls.Add(HeaderLabel("Plano"), 0, 0); grid.Controls.Add(HeaderLabel("Preço s/ IVA", System.Drawing.ContentAlignment.MiddleRight), 1, 0);
        grid.Controls.Add(HeaderLabel("IVA 23%", System.Drawing.ContentAlignment.MiddleRight), 2, 0); grid.Controls.Add(HeaderLabel("Total c/ IVA", System.Drawing.ContentAlignment.MiddleRight), 3, 0);
        var planRadios = new List<(PayPlan P, System.Windows.Forms.RadioButton Rb)>();
        int r = 1;
        var vis = PayText.SellablePlans(o.Plans);
        // With no earlier choice, the default is the last defined plan in the order returned by
        // SellablePlans.
        var defPlan = selPlan ?? vis.LastOrDefault(p => p.Defined)?.Id;
        foreach (var p in vis)
        {
            // Undefined plans are listed but cannot be chosen, and every radio is disabled when
            // payment is turned off.
            var rb = new System.Windows.Forms.RadioButton
            {
                AutoSize = true, Font = Ui.FB, Enabled = p.Defined && o.Enabled,
                Margin = new System.Windows.Forms.Padding(0, 6, 0, 6),
                Text = p.Label + (p.Months > 1 ? $" ({p.Months} meses)" : "")
            };
            if (p.Defined && p.Id == defPlan) rb.Checked = true;
            // The bold total label is widened to 140 to fit its 150-wide column.
            var tot = ValueLabel(p.Defined ? Eur(p.Total) : "—", true); tot.Width = 140;
            grid.Controls.Add(rb, 0, r);
            grid.Controls.Add(ValueLabel(p.Defined ? Eur(p.Net) : "preço a definir"), 1, r);
            grid.Controls.Add(ValueLabel(p.Defined ? PayText.VatOf(p) : "—"), 2, r);
            grid.Controls.Add(tot, 3, r);
            // Copies the loop variable for the handler to capture.
            var pp = p;
            rb.CheckedChanged += (_, _) => { if (rb.Checked) selPlan = pp.Id; };
            planRadios.Add((p, rb));
            r++;
        }
        // Fallback when the remembered plan is no longer shown or defined: the first defined plan
        // is checked. If no plan is defined, none is checked.
        if (!planRadios.Any(x => x.Rb.Checked))
        {
            var firstPlan = planRadios.FirstOrDefault(x => x.P.Defined).Rb;
            if (firstPlan != null) firstPlan.Checked = true;
        }
        pc.Body.Controls.Add(grid);
        if (o.Note != "") pc.Body.Controls.Add(Ui.L(o.Note, Ui.FS, Ui.Muted, bold: true));

        // forma de pagamento
        pc.Body.Controls.Add(Ui.L("2. Como quer pagar", Ui.FH, Ui.Navy, bold: true));
        var mrow = Ui.Row();
        var methRadios = new List<(PayMethod M, System.Windows.Forms.RadioButton Rb)>();
        // Unavailable methods still appear, with a suffix, but their radio stays disabled.
        foreach (var m in PayText.AllowedMethods(o.Methods))
        {
            var rb = new System.Windows.Forms.RadioButton
            {
                AutoSize = true, Font = Ui.F, Text = PayText.MethodLabel(m.Id, m.Label) + (m.Available ? "" : " (indisponível)"),
                Enabled = m.Available && o.Enabled, Margin = new System.Windows.Forms.Padding(0, 4, 30, 4)
            };
            rb.CheckedChanged += (_, _) => { if (rb.Checked) selMethod = m.Id; };
            methRadios.Add((m, rb));
            mrow.Controls.Add(rb);
        }
        // Keeps the previous method only if its radio is still enabled; otherwise the first
        // enabled method is checked, or none if none is enabled.
        var checkedM = methRadios.FirstOrDefault(x => x.M.Id == selMethod && x.Rb.Enabled).Rb;
        if (checkedM != null) checkedM.Checked = true;
        else
        {
            var firstM = methRadios.FirstOrDefault(x => x.Rb.Enabled).Rb;
            if (firstM != null) firstM.Checked = true;
        }
        pc.Body.Controls.Add(mrow);

        // dados da fatura
        pc.Body.Controls.Add(Ui.L("3. Dados para a fatura (obrigatórios)", Ui.FH, Ui.Navy, bold: true));

        // Adds a bold caption and a text box to the card, in order. It captures the card and the
        // options, so fields follow the disabled state of the whole form.
        System.Windows.Forms.TextBox AddField(string label, string val, int width = 360, int max = 120)
        {
            pc.Body.Controls.Add(Ui.L(label, Ui.FB, null, bold: true));
            var tb = new System.Windows.Forms.TextBox { Text = val, Width = width, Font = Ui.F, Enabled = o.Enabled, MaxLength = max };
            pc.Body.Controls.Add(tb);
            return tb;
        }

        // Typed values take precedence over defaults from the options. The NIF box is limited to 9
        // characters.
        var nif = AddField("NIF *", fNif ?? o.Nif, 160, 9);
        var name = AddField("Nome ou empresa *", fName ?? o.Name);
        var email = AddField("Email para receber a Fatura-Recibo *", fEmail ?? o.Email);
        var phone = AddField("Telemóvel MB WAY (só para MB WAY)", fPhone ?? "", 160, 16);
        var addr = AddField("Morada (opcional)", fAddr ?? "", Math.Min(520, w), 250);
        // mantém estado ao re-compor (troca de método/plano)
        nif.TextChanged += (_, _) => fNif = nif.Text; name.TextChanged += (_, _) => fName = name.Text;
        email.TextChanged += (_, _) => fEmail = email.Text; phone.TextChanged += (_, _) => fPhone = phone.Text;
        addr.TextChanged += (_, _) => fAddr = addr.Text;
        // Validation and start errors are shown here after the redraw that follows setting
        // formError.
        if (formError != null) pc.Body.Controls.Add(Ui.Box(formError, Ui.Error, Ui.ErrorBg, Math.Min(700, w), "✕"));

        var actions = Ui.Row();
        // The caption reads "A pedir…" only during the redraw that happens while starting is true.
        var payBtn = Ui.Btn(starting ? "A pedir…" : "Pagar", true, async (s, _) =>
        {
            // The radios, not selPlan and selMethod, decide what is sent. Nothing checked gives a
            // null plan or method and an error message.
            var plan = planRadios.FirstOrDefault(x => x.Rb.Checked).P;
            var meth = methRadios.FirstOrDefault(x => x.Rb.Checked).M;
            if (plan == null || meth == null) { formError = "Escolha o plano e a forma de pagamento."; await Reload(); return; }
            var err = LicencePaymentClient.ValidateCustomer(nif.Text, name.Text, email.Text, meth.Id, phone.Text);
            if (err != null) { formError = err; await Reload(); return; }
            // Disables the clicked button at once to prevent a second start before the request
            // returns.
            formError = null; starting = true;
            ((System.Windows.Forms.Button)s!).Enabled = false;
            try
            {
                var o2 = await Client.StartAsync(plan.Id, meth.Id, nif.Text.Trim(), name.Text.Trim(),
                    email.Text.Trim(), phone.Text.Trim(), addr.Text.Trim());
                starting = false;
                // A refusal from the server keeps the form and shows its message, or a generic one
                // if the message is empty.
                if (!o2.Ok) { formError = o2.Message != "" ? o2.Message : "Não foi possível iniciar o pagamento."; await Reload(); return; }
                order = o2; restored = false;
                if (persist) PendingPaymentStore.Save(o2);
                // Card orders open their payment page in the browser right away. The order view
                // also has a button to reopen it.
                if (o2.Method == "ccard" && o2.PaymentUrl != "") Open(o2.PaymentUrl);
                poll.Start();
                await Reload();
            }
            catch (FriendlyException ex) { starting = false; formError = $"{ex.Message} {ex.Fix}"; await Reload(); }
        });
        // Also covers the redraw made while a start request is still in progress.
        payBtn.Enabled = o.Enabled && !starting;
        actions.Controls.Add(payBtn);
        actions.Controls.Add(Ui.Btn("Voltar", false, (_, _) => Main.Go("definicoes")));
        pc.Body.Controls.Add(actions);
        pc.Body.Controls.Add(Ui.Wrap("Pagamento seguro processado pela ifthenpay. Quando o pagamento é confirmado, a licença fica ativa automaticamente. A Fatura-Recibo é enviada para o email indicado. Para ativação manual, envie o ID deste PC para licencas@vendor.example.", w, Ui.FS, Ui.Muted));
        Add(pc);
        ResumeLayout();
    }

    /// <summary>
    /// Renders the order card: the restore banner, then either the final state or the
    /// method-specific instructions, then the actions that fit the status and the order id.
    /// </summary>
    private void ShowOrder(int w)
    {
        var o = order!;
        var c = Ui.Card(W);
        // The banner only makes sense while the restored order can still be paid.
        if (restored && o.Status == "pending")
            c.Body.Controls.Add(Ui.Box("Tem um pagamento por concluir. Pode terminá-lo aqui ou escolher outra forma de pagamento.", Ui.Info, Ui.InfoBg, w, "ℹ"));

        if (o.Status == "paid")
        {
            c.Body.Controls.Add(Ui.Box("Pagamento confirmado. A licença está ativa" + (o.ValidUntil != "" ? " até " + PayText.Date(o.ValidUntil) : "") + ". Obrigado!",
                Ui.Ok, Ui.OkBg, w, "✓"));
            c.Body.Controls.Add(Ui.Wrap("A Fatura-Recibo será enviada para o email indicado.", w, Ui.F, Ui.Muted));
        }
        else if (o.Status is "expired" or "failed" or "cancelled")
        {
            // The three end states share one message and differ only in the word used.
            c.Body.Controls.Add(Ui.Box("O pagamento não foi concluído (" + (o.Status == "expired" ? "expirou" : o.Status == "failed" ? "falhou" : "foi cancelado") + "). Pode tentar de novo.", Ui.Error, Ui.ErrorBg, w, "✕"));
        }
        else if (o.Method == "multibanco")
        {
            c.Body.Controls.Add(Ui.L("Pague no Multibanco ou no homebanking", Ui.FH, Ui.Navy, bold: true));
            // Entity, formatted reference, amount and expiry are shown as label/value rows.
            foreach (var (k, v) in new[]
            {
                ("Entidade", o.Entity), ("Referência", FormatRef(o.Reference)),
                ("Montante (c/ IVA)", Eur(o.Amount)), ("Pagar até", PayText.Date(o.MbExpiry))
            })
            {
                var row = Ui.Row();
                row.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = k + ":", Font = Ui.F, ForeColor = Ui.Muted, AutoSize = false, Width = 170, Height = 40,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                });
                row.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = v, Font = Ui.FBig, ForeColor = Ui.Navy, AutoSize = false, Width = 260, Height = 40,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                });
                // Only the entity and reference get a copy button. Spaces are removed first, so
                // "123 456 789" is copied as "123456789".
                if (k is "Entidade" or "Referência")
                    row.Controls.Add(Ui.Btn("Copiar", false, (_, _) =>
                    {
                        // Clipboard errors are ignored, and the toast is skipped when copying
                        // fails.
                        try { System.Windows.Forms.Clipboard.SetText(v.Replace(" ", "")); Main.Toast(k + " copiada.", true); } catch { }
                    }));
                c.Body.Controls.Add(row);
            }
            c.Body.Controls.Add(Ui.Wrap("Assim que o pagamento for confirmado, a licença ativa sozinha (pode fechar esta janela; a referência fica guardada).", w, Ui.F, Ui.Muted));
        }
        else if (o.Method == "mbway")
        {
            c.Body.Controls.Add(Ui.Box("Confirme o pagamento de " + Eur(o.Amount) + " (c/ IVA) na app MB WAY do seu telemóvel. O pedido expira ao fim de 4 minutos. Esta página atualiza sozinha.",
                Ui.Info, Ui.InfoBg, w, "📱"));
        }
        else
        {
            // Any method other than "multibanco" or "mbway" is treated as card payment.
            c.Body.Controls.Add(Ui.Box("A página de pagamento com cartão da ifthenpay abre no navegador. Quando terminar, volte a esta janela: atualiza sozinha quando o pagamento for confirmado.",
                Ui.Info, Ui.InfoBg, w, "ℹ"));
            c.Body.Controls.Add(Ui.Btn("Abrir pagamento com cartão", false, (_, _) => Open(o.PaymentUrl)));
        }

        var actions = Ui.Row();
        if (o.Status == "pending")
            actions.Controls.Add(Ui.Btn("Verificar pagamento agora", false, (_, _) => Fire(async () =>
            {
                // A toast is shown when the status is unchanged after the check. This happens both
                // when the status is still pending and when the check fails.
                var before = order?.Status; await CheckStatusAsync(); if (order?.Status == before) Main.Toast("O pagamento ainda não foi confirmado.", true);
            })));
        if (o.Status != "paid")
            actions.Controls.Add(Ui.Btn(o.Status == "pending" ? "Escolher outra forma de pagamento" : "Tentar de novo", false, (_, _) =>
            {
                // Drops the order both in memory and in storage and stops polling, so Reload shows
                // the form again with the kept plan, method and field values.
                poll.Stop(); order = null; restored = false;
                if (persist) PendingPaymentStore.Save(null);
                Fire(Reload);
            }));
        actions.Controls.Add(Ui.Btn("Concluir", true, (_, _) =>
        {
            // A pending order is kept, in memory and in storage, so returning to this page shows
            // it again. Finished orders are cleared.
            if (o.Status != "pending") { order = null; if (persist) PendingPaymentStore.Save(null); }
            Main.Go("definicoes");
        }));
        c.Body.Controls.Add(actions);
        c.Body.Controls.Add(Ui.L("Pedido " + o.OrderId, Ui.FMono, Ui.Muted, bold: true));
        Add(c);
    }

    /// <summary>
    /// Groups a 9-character reference into threes after removing non-alphanumerics. For example,
    /// "123456789" becomes "123 456 789", while "12-345" has 5 characters and is returned
    /// unchanged.
    /// </summary>
    private static string FormatRef(string r)
    {
        var digits = new string(r.Where(char.IsLetterOrDigit).ToArray());
        return digits.Length == 9 ? $"{digits[..3]} {digits[3..6]} {digits[6..]}" : r;
    }

    /// <summary>
    /// Opens the address with the shell's default handler, but only absolute http or https
    /// addresses. Anything else, or a failed launch, is ignored.
    /// </summary>
    private static void Open(string u)
    {
        // só http(s) vai ao navegador (nunca schemes locais)
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
    }

    // labels da grelha de planos
    internal static System.Windows.Forms.Label HeaderLabel(string t, System.Drawing.ContentAlignment a = System.Drawing.ContentAlignment.MiddleLeft)
        => new() { Text = t, Font = Ui.FS, ForeColor = Ui.Muted, AutoSize = false, Width = a == System.Drawing.ContentAlignment.MiddleLeft ? 220 : 120, Height = 22, TextAlign = a, Margin = new System.Windows.Forms.Padding(0) };
    /// <summary>
    /// Right-aligned value cell of the plan grid; bold is used for the total column.
    /// </summary>
    internal static System.Windows.Forms.Label ValueLabel(string t, bool bold = false)
        => new() { Text = t, Font = bold ? Ui.FB : Ui.F, ForeColor = bold ? Ui.Navy : Ui.Ink, AutoSize = false, Width = 120, Height = 28, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Margin = new System.Windows.Forms.Padding(0) };

}
