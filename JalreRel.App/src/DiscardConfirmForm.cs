/*
 * Builds a fixed modal dialog that shows DiscardPolicy's title and text for the given deliveries.
 * It returns OK only when Descartar is clicked, and Cancel for every other way of closing it. Ask
 * creates the dialog, shows it over the owner when there is one, and disposes it afterwards.
 */
using JalreRel.Core;
using System.Drawing;

using System.Windows.Forms;

namespace JalreRel.App {
  // Confirmação prévia ao descarte, listando as entregas e a perda de dados.
  // Janela de diálogo fixa, sem redimensionar, maximizar ou minimizar.
  public sealed class DiscardConfirmForm : Form {
    public DiscardConfirmForm(System.Collections.Generic.IReadOnlyList<Delivery> items) {
      // The items are copied once, so the title count and the body text come from the same
      // snapshot.
      var list = items.ToList();
      AutoScaleMode = AutoScaleMode.Font;
      Text = DiscardPolicy.ConfirmTitle(list.Count);
      Font = Ui.F;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      BackColor = Color.White;
      ClientSize = new Size(520, 420);
      Padding = new Padding(20);
      var body = new TextBox {
        Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
        BackColor = Color.White, Font = Ui.F, ForeColor = Ui.Ink, TabStop = false,
        Text = DiscardPolicy.ConfirmBody(list), ScrollBars = ScrollBars.Vertical,
        Location = new Point(20, 16), Size = new Size(480, 330),
      };
      // Each button sets DialogResult before closing, and that value is what ShowDialog returns.
      var cancel = Ui.Btn("Cancelar", false, (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
      var discard = Ui.Btn("Descartar", true, (_, _) => { DialogResult = DialogResult.OK; Close(); });
      // Realce em Descartar (acção destrutiva).
      discard.BackColor = Ui.Error; discard.FlatAppearance.BorderColor = Ui.Error;
      discard.ForeColor = System.Drawing.Color.White;
      cancel.Anchor = discard.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      // Both Enter and Esc map to Cancelar, so neither default key confirms the destructive
      // action.
      AcceptButton = cancel; CancelButton = cancel;

      // With right-to-left flow the first control added sits rightmost, so Descartar is at the
      // right edge and Cancelar is to its left.
      var bottom = new FlowLayoutPanel {
        FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
        AutoSize = true, Location = new Point(20, 360), Width = 480, Height = 48,
        BackColor = Color.White,
      };
      bottom.Controls.Add(discard); bottom.Controls.Add(cancel);
      Controls.Add(body); Controls.Add(bottom);
      // Sets the outer window height, which replaces the height given earlier by ClientSize.
      Height = 460;
    }

    public static DialogResult Ask(IWin32Window? owner, System.Collections.Generic.IReadOnlyList<Delivery> items) {
      using var form = new DiscardConfirmForm(items);
      // With an owner, the dialog is modal to that window and centred on it (CenterParent).
      return owner is null ? form.ShowDialog() : form.ShowDialog(owner);
    }
  }
}
