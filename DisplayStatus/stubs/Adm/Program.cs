// Stand-in for the admin program that the install folder holds: a plain window saying what it is.
using System.Windows.Forms;

static class Program
{
    static void Main()
    {
        Form form = new Form();
        form.Text = "Administrator (stand-in)";
        form.Controls.Add(new Label { Text = "Stand-in for the admin program.", Dock = DockStyle.Fill });
        Application.Run(form);
    }
}
