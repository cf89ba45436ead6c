/*
 * Checks three things on the main window: how it reads its ini file and creates folders at
 * startup, the help text, and the hand-off to the reader dialog.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace GarreNix.Tests
{
    // A janela principal
    public class InicioTests : Apoio
    {
        [Fact]
        public void Inicio_LeIniECriaAsPastas()
        {
            // o ini fica ao lado do executável, não na pasta atual
            string ini = Path.ChangeExtension(Application.ExecutablePath, ".ini");
            // Only keys under [Configuracao] count: path_temp sets the working folder and path
            // sets the output folder. Spaces around '=' are accepted, and the earlier [Outra] path
            // is ignored.
            File.WriteAllText(ini,
                "[Outra]\npath=Errada\n[Configuracao]\npath_temp = Trabalho Teste\npath=Saida Teste\n");
            try { using (new Main.Form1()) { } }
            finally { File.Delete(ini); }   // não fica ao lado do executável dos testes
            Assert.True(Directory.Exists("Trabalho Teste"));
            Assert.True(Directory.Exists("Saida Teste"));
            Assert.False(Directory.Exists("Errada"));

            // With the ini deleted, a second form falls back to the default folder names.
            using (new Main.Form1()) { }
            Assert.True(Directory.Exists(TRABALHO));
            Assert.True(Directory.Exists("Arquivos Binários"));
        }

        [Fact]
        public void Ajuda_MostraOTexto()
        {
            using (var f = new Main.Form1())
            {
                Chama(f, "cmdAbout_Click_1", null, null);
                Assert.Equal(Chama(f, "AboutText"), Campo<TextBox>(f, "txtRslt").Text);
            }
        }

        [Fact]
        public void Leitura_AbreODialogoEMostraORZ()
        {
            using (var f = new Main.Form1())
            {
                string caminho = null;
                // Executa passes the newly shown reader dialog to the callback. Setting RDZ before
                // closing it stands for a finished reading.
                Executa(() => Chama(f, "button1_Click", null, null), janela: j =>
                {
                    var leitura = (Leitura.Form1)j;
                    caminho = leitura.path;
                    leitura.RDZ = RZ;
                    leitura.Close();
                });
                // The dialog receives the working folder as a relative path. On close, its RDZ
                // fills the RZ box and enables validation.
                Assert.Equal(TRABALHO, caminho);
                Assert.Equal(RZ, Campo<TextBox>(f, "tbRZ").Text);
                Assert.True(Campo<Button>(f, "btValida").Enabled);
            }
        }
    }
}
