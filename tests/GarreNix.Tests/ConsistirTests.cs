/*
 * Drives the main window's consistency step from start to finish. Each test writes reader images
 * into the working folder and calls the button handler through reflection. It then checks the
 * message texts, the .RZ file in the output folder and what is left in the working folder. Imagem
 * names each file the way the reader dialog does, RZ plus a five-digit index, so the handler sees
 * them as one sequence. Consiste runs the handler inside Executa, which answers every message box
 * with the given result and returns the box texts.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GarreNix.Tests
{
    // "Consistir Dados e Gerar RZ"
    public class ConsistirTests : Apoio
    {
        private const string SAIDA = "Arquivos Binários";
        private readonly Main.Form1 principal;

        public ConsistirTests()
        {
            // The form is built after the base constructor has switched to the fresh temp folder,
            // so its relative working and output folders are created there.
            principal = new Main.Form1();
            Campo<TextBox>(principal, "tbRZ").Text = RZ;
        }

        // Grava a imagem como a leitora a deixa na pasta de trabalho
        private static byte[] Imagem(int indice, bool ultima, byte[] dados, bool compacta = false, int expandido = -1)
        {
            byte[] carga = compacta ? Compacta(dados) : dados;
            // Bit 0x80 means more images follow and 0x40 means the payload is LZF-compressed, so a
            // last compressed image gets flags 0x40.
            int flags = (ultima ? 0 : 0x80) | (compacta ? 0x40 : 0);
            File.WriteAllBytes(Path.Combine(TRABALHO, RZ + "_" + indice.ToString("00000") + ".bin"),
                Quadro(indice, flags, carga, expandido < 0 ? dados.Length : expandido));
            // Returns the uncompressed bytes, which are what the .RZ is expected to contain.
            return dados;
        }

        private System.Collections.Generic.List<string> Consiste(DialogResult resposta = DialogResult.No)
        {
            // The handler gets a null sender and null event args.
            return Executa(() => Chama(principal, "btValida_Click", null, null), resposta);
        }

        [Fact]
        public void Consistir_GravaORZEApagaOsTemporarios()
        {
            byte[] a = Imagem(1, false, Encoding.ASCII.GetBytes("inicio @05|AB123456789012345678 fim"));
            byte[] b = Imagem(2, true, Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("linha da reducao z ", 40))), compacta: true);

            var textos = Consiste(DialogResult.Yes);

            // Exactly one message is expected, and the 20 characters after "@05|" in the first
            // image name the file.
            Assert.StartsWith("Arquivo gerado: AB123456789012345678_" + RZ + ".RZ", textos.Single());
            // The .RZ is the concatenation of the expanded images in index order, so the
            // compressed second image must come out decompressed.
            Assert.Equal(a.Concat(b), File.ReadAllBytes(Path.Combine(SAIDA, "AB123456789012345678_" + RZ + ".RZ")));
            Assert.Equal("AB123456789012345678", Campo<TextBox>(principal, "tbNS").Text);
            Assert.Empty(Directory.GetFiles(TRABALHO));
        }

        [Fact]
        public void Consistir_SerieDoPAF()
        {
            // A second layout: byte 0x0f, "FAB:" and a field padded to 43 characters, whose
            // trimmed text becomes the serial.
            Imagem(1, true, Encoding.ASCII.GetBytes("\x0f" + "FAB:" + "XY9876543210".PadRight(43) + "resto"));
            Consiste();
            Assert.True(File.Exists(Path.Combine(SAIDA, "XY9876543210_" + RZ + ".RZ")));
        }

        [Fact]
        public void Consistir_ImagemFaltando()
        {
            Imagem(1, false, Encoding.ASCII.GetBytes("@05|AB123456789012345678"));
            // Index 2 is skipped, so the gap must stop the run before any output is written.
            Imagem(3, true, new byte[10]);
            Assert.Contains("Não foi possível abrir os dados referentes a imagem 2", Consiste());
            Assert.Empty(Directory.GetFiles(SAIDA));
        }

        [Fact]
        public void Consistir_TamanhoExpandidoDiferente()
        {
            // The header declares 300 bytes, but the data expand to 24 + 200 = 224, so the size
            // check fails.
            Imagem(1, true, Encoding.ASCII.GetBytes("@05|AB123456789012345678" + new string('x', 200)), compacta: true, expandido: 300);
            Assert.Equal(new[] { "Erro no tamanho do buffer" }, Consiste());
        }

        [Fact]
        public void Consistir_SerieQueSaiDaPasta()
        {
            Imagem(1, true, Encoding.ASCII.GetBytes("@05|../fora              "));
            Assert.Equal(new[] { "Número de série inválido para o nome do arquivo: ../fora" }, Consiste());
            // No file may appear in the temp root or in the output folder.
            Assert.Empty(Directory.GetFiles(pasta, "*.RZ"));
            Assert.Empty(Directory.GetFiles(SAIDA));
        }

        [Fact]
        public void Consistir_SemRZ()
        {
            // With the RZ box empty, the handler refuses to run and writes nothing.
            Campo<TextBox>(principal, "tbRZ").Text = "";
            Imagem(1, true, Encoding.ASCII.GetBytes("@05|AB123456789012345678"));
            Assert.StartsWith("Antes de Validar", Consiste().Single());
            Assert.Empty(Directory.GetFiles(SAIDA));
        }
    }
}
