/*
 * Tests the serial reader dialog without a port. Bytes are pushed straight into its receive
 * buffer, and the timer handler is called by hand to parse them. Each valid frame is saved whole
 * as RZ_index.bin in the working folder and listed in listBox1. The RZ from the frame header is
 * exposed through RDZ. The OK button must find a contiguous run of images before it closes the
 * dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GarreNix.Tests
{
    // O diálogo da leitora serial
    public class LeituraTests : Apoio
    {
        private readonly Leitura.Form1 leitura;

        public LeituraTests()
        {
            Directory.CreateDirectory(TRABALHO);   // pasta relativa, como a janela principal a entrega
            // RDZ starts empty so the tests can see it filled from the first frame's header.
            leitura = new Leitura.Form1 { path = TRABALHO, RDZ = "" };
        }

        // Entrega os bytes como chegam da porta serial e deixa o timer tratá-los
        private void Recebe(byte[] bytes)
        {
            // Mirrors the receive path: bytes are appended to the buffer first, then one tick
            // processes what is buffered.
            Chama(leitura, "InsereBuffer", bytes, bytes.Length);
            Chama(leitura, "timer1_Tick", null, EventArgs.Empty);
        }

        private string[] Lista()
        {
            return Campo<ListBox>(leitura, "listBox1").Items.Cast<string>().ToArray();
        }

        [Fact]
        public void Porta_RecusaVaziaOuInvalida()
        {
            var combo = Campo<ComboBox>(leitura, "comboBox1");
            combo.Text = "";
            // The open button rejects an empty port name and a non-serial name. In both cases the
            // button caption and the combo are left ready for another try.
            Assert.Equal(new[] { "Nenhuma porta selecionada!" }, Executa(() => Chama(leitura, "button1_Click", null, null)));
            combo.Text = "LPT1";
            Assert.Equal(new[] { "Porta inválida!" }, Executa(() => Chama(leitura, "button1_Click", null, null)));
            Assert.Equal("&Abre", Campo<Button>(leitura, "button1").Text);
            Assert.True(combo.Enabled);
        }

        [Fact]
        public void Imagem_GravaOBinEListaOArquivo()
        {
            byte[] quadro = Quadro(1, 0, Encoding.ASCII.GetBytes("dados da imagem"), 15);
            Recebe(quadro);
            // The file holds the whole frame, including the 16-byte header, not just the payload.
            Assert.Equal(quadro, File.ReadAllBytes(Path.Combine(TRABALHO, RZ + "_00001.bin")));
            Assert.Equal(RZ, leitura.RDZ);
            Assert.Contains(RZ + "_00001.bin", Lista().Single());
        }

        [Fact]
        public void Imagem_DoisQuadrosJuntos()
        {
            byte[] primeiro = Quadro(1, 0x80, Encoding.ASCII.GetBytes("primeira imagem"), 15);
            byte[] segundo = Quadro(2, 0, Encoding.ASCII.GetBytes("segunda"), 7);
            Recebe(primeiro.Concat(segundo).ToArray());
            // A second tick is given so the frame still buffered after the first tick is processed
            // as well.
            Chama(leitura, "timer1_Tick", null, EventArgs.Empty);
            Assert.Equal(primeiro, File.ReadAllBytes(Path.Combine(TRABALHO, RZ + "_00001.bin")));
            Assert.Equal(segundo, File.ReadAllBytes(Path.Combine(TRABALHO, RZ + "_00002.bin")));
        }

        [Fact]
        public void Imagem_SemAssinaturaOuDeTamanhoErrado()
        {
            byte[] quadro = Quadro(1, 0, new byte[20], 20);
            // Replacing the final 'E' breaks the signature. The next frame is uncompressed but
            // declares 50 expanded bytes while carrying 20.
            quadro[15] = (byte)'X';
            Recebe(quadro);
            Recebe(Quadro(1, 0, new byte[20], 50));
            Assert.Equal(new[] { "Buffer não reconhecido", "tamanho do buffer inválido" }, Lista());
            // Neither rejected frame produces a file.
            Assert.Empty(Directory.GetFiles(TRABALHO));
        }

        [Fact]
        public void Ok_ExigeTodasAsImagens()
        {
            byte[] dados = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            // A thousand repeated bytes compress well below 1000, giving a real payload for the
            // compressed flag 0x40.
            byte[] compactados = Compacta(Enumerable.Repeat((byte)'A', 1000).ToArray());
            Recebe(Quadro(1, 0x80, dados, dados.Length));
            Recebe(Quadro(3, 0x40, compactados, 1000));
            // Image 2 is missing, so OK reports the gap and leaves the dialog open.
            Assert.Equal(new[] { "A imagem 2 não foi gerada!" }, Executa(() => Chama(leitura, "button2_Click", null, null)));
            Assert.False(leitura.IsDisposed);

            // Filling the gap gives three files, so OK closes the dialog without a message.
            Recebe(Quadro(2, 0x80, dados, dados.Length));
            Assert.Equal(3, Directory.GetFiles(TRABALHO, RZ + "_*.bin").Length);
            Assert.Empty(Executa(() => Chama(leitura, "button2_Click", null, null)));
            Assert.True(leitura.IsDisposed);

            // A fresh dialog that has received no frames refuses OK.
            var vazia = new Leitura.Form1 { path = TRABALHO, RDZ = "" };
            Assert.Equal(new[] { "Nenhuma imagem decodificada!" }, Executa(() => Chama(vazia, "button2_Click", null, null)));
        }
    }
}
