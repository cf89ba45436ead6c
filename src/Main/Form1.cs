using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace Main
{
	/// <summary>
	/// Main window: opens the reader dialog, then merges the numbered .bin files of one reduction
	/// into a single .RZ file.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
        // Dll para descompactação dos dados da imagem
        [DllImport("liblz.dll")]
        public static extern int LZ_Uncompress(byte[] bufin, byte[] bufout, int insize);

        // função para gravar arquivo INI
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        // função para ler do arquivo INI
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        // variáveis de controle e manipulação do diretorio onde se encontram os arquivos de imagens geradas pela dispositivo de leitura de Datamatrix
        private string ipath;
        /// <summary>
        /// ipath_temp holds the .bin files the reader writes; ipath holds the generated .RZ files.
        /// </summary>
        private string ipath_temp;

        #region variaveis da interface graficas
        private System.Windows.Forms.TextBox tbRZ;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label5;
        internal System.Windows.Forms.TextBox txtRslt;
        internal System.Windows.Forms.Button cmdAbout;
        private System.Windows.Forms.Button btValida;

        public System.Windows.Forms.OpenFileDialog OpenFileDialog1;
        private System.Windows.Forms.TextBox tbNS;
        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
		private System.ComponentModel.Container components = null;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button1;


        /// <summary>
        /// Both folders come from [Configuracao] in the .ini named after the executable; the
        /// defaults are relative names, so they resolve against the current directory, and both are
        /// created if missing. Values are limited to 255 characters by the StringBuilder.
        /// </summary>
        public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Aloca uma string de aonde são obtidos os dados relativos ao nome do arquivo ini ( ao lado do executável )
            string iniPath = Path.ChangeExtension(Application.ExecutablePath, ".ini");
            // Obtém o diretório temporario que devem gravadas as imagens do Datamatrix
            System.Text.StringBuilder aux = new System.Text.StringBuilder(255);
            // Lê a variável Path do arquivo ini
            GetPrivateProfileString("Configuracao", "path_temp", "Arquivos de Trabalho", aux, 255, iniPath);
            // Converte o buffer do sbtributo string para string
            ipath_temp = aux.ToString();
            // verifica se o diretório já existe e os cria caso não.
            if (!System.IO.Directory.Exists(ipath_temp)) System.IO.Directory.CreateDirectory(ipath_temp);
            // Lê o arquivo ini e verifica o diretorio que devem ser gravados os arquivos de redução Z e PAF
            GetPrivateProfileString("Configuracao", "path", "Arquivos Binários", aux, 255, iniPath);
            // Converte o StringBuilder para string
            ipath = aux.ToString();
            // verifica se o diretório já existe e os cria caso não.
            if (!System.IO.Directory.Exists(ipath))
                System.IO.Directory.CreateDirectory(ipath);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.txtRslt = new System.Windows.Forms.TextBox();
            this.OpenFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.cmdAbout = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.tbRZ = new System.Windows.Forms.TextBox();
            this.btValida = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.tbNS = new System.Windows.Forms.TextBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtRslt
            // 
            this.txtRslt.AccessibleDescription = null;
            this.txtRslt.AccessibleName = null;
            resources.ApplyResources(this.txtRslt, "txtRslt");
            this.txtRslt.BackColor = System.Drawing.Color.LemonChiffon;
            this.txtRslt.BackgroundImage = null;
            this.txtRslt.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtRslt.Name = "txtRslt";
            this.txtRslt.ReadOnly = true;
            // 
            // OpenFileDialog1
            // 
            resources.ApplyResources(this.OpenFileDialog1, "OpenFileDialog1");
            // 
            // cmdAbout
            // 
            this.cmdAbout.AccessibleDescription = null;
            this.cmdAbout.AccessibleName = null;
            resources.ApplyResources(this.cmdAbout, "cmdAbout");
            this.cmdAbout.BackgroundImage = null;
            this.cmdAbout.Font = null;
            this.cmdAbout.Name = "cmdAbout";
            this.cmdAbout.Click += new System.EventHandler(this.cmdAbout_Click_1);
            // 
            // label2
            // 
            this.label2.AccessibleDescription = null;
            this.label2.AccessibleName = null;
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label5
            // 
            this.label5.AccessibleDescription = null;
            this.label5.AccessibleName = null;
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // tbRZ
            // 
            this.tbRZ.AccessibleDescription = null;
            this.tbRZ.AccessibleName = null;
            resources.ApplyResources(this.tbRZ, "tbRZ");
            this.tbRZ.BackgroundImage = null;
            this.tbRZ.Font = null;
            this.tbRZ.Name = "tbRZ";
            this.tbRZ.ReadOnly = true;
            // 
            // btValida
            // 
            this.btValida.AccessibleDescription = null;
            this.btValida.AccessibleName = null;
            resources.ApplyResources(this.btValida, "btValida");
            this.btValida.BackgroundImage = null;
            this.btValida.Font = null;
            this.btValida.Name = "btValida";
            this.btValida.UseVisualStyleBackColor = true;
            this.btValida.Click += new System.EventHandler(this.btValida_Click);
            // 
            // label3
            // 
            this.label3.AccessibleDescription = null;
            this.label3.AccessibleName = null;
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // tbNS
            // 
            this.tbNS.AccessibleDescription = null;
            this.tbNS.AccessibleName = null;
            resources.ApplyResources(this.tbNS, "tbNS");
            this.tbNS.BackgroundImage = null;
            this.tbNS.Font = null;
            this.tbNS.Name = "tbNS";
            this.tbNS.ReadOnly = true;
            // 
            // progressBar1
            // 
            this.progressBar1.AccessibleDescription = null;
            this.progressBar1.AccessibleName = null;
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.BackgroundImage = null;
            this.progressBar1.Font = null;
            this.progressBar1.ForeColor = System.Drawing.Color.YellowGreen;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Step = 2;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            // 
            // button1
            // 
            this.button1.AccessibleDescription = null;
            this.button1.AccessibleName = null;
            resources.ApplyResources(this.button1, "button1");
            this.button1.BackgroundImage = null;
            this.button1.Font = null;
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Form1
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.tbNS);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btValida);
            this.Controls.Add(this.tbRZ);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmdAbout);
            this.Controls.Add(this.txtRslt);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, EventArgs e)
		{
		}

        // Botão de Informação a cerca do programa
        private void cmdAbout_Click_1(object sender, EventArgs e)
        {
            // altera o texto que é apresentado no textbox
            txtRslt.Text = AboutText(); 
        }
        // Texto apresentado na tela Help
        private string AboutText()
        {
            // Variável que armazena o texto
            string tmpAsk = "";
            tmpAsk += "Programa para recuperação de dados Fiscais";
            tmpAsk += Environment.NewLine + @"apartir da digitalização dos bitmaps da Redução Z.";
            tmpAsk += Environment.NewLine;
            tmpAsk += Environment.NewLine + @"Utilize leitoras homologadas para este fim através";
            tmpAsk += Environment.NewLine + @"do botão ""Leitura"".";
            tmpAsk += Environment.NewLine;
            tmpAsk += Environment.NewLine + @"Após a conversão de todos os bitmaps deve ser";
            tmpAsk += Environment.NewLine + @"utilizado botão ""Consistir Dados e Gerar RZ""";
            tmpAsk += Environment.NewLine + @"que irá verificar se falta alguma parte dos ";
            tmpAsk += Environment.NewLine + @"dados, obter o número de série do ECF e gerar";
            tmpAsk += Environment.NewLine + @"o arquivo da Redução Z.";
            tmpAsk += Environment.NewLine;
            
            return tmpAsk;
        }

        // Botão que faz a Decodificação dos arquivos DataMatrix, e gera o arquivos de Redução Z
        private void btValida_Click(object sender, EventArgs e)
        {
            // Verifica se o Data e a hora da Redução está preenchido conforme o esperado "AAAAMMDD_hhmmss"
            if (tbRZ.Text.Length != 15)
            {
                // tbRZ is filled only from the reader dialog with "yyyyMMdd_hhmmss", hence exactly
                // 15 characters.
                MessageBox.Show("Antes de Validar é necessário converter alguma imagem em dados, para que seja atualizado o campo RZ.");
                return;
            }
            
            int x;
            int numero_imagem = 0;
            bool error = false;
            bool NS_num = false;
            string RZ_nome = "";
            string NSerie = "";
            string NomeArq = "";            // Nome do arquivo de imagem, com relação a data e hora contida no dataMatrix
            // Each .bin is read with a single call of at most 2048 bytes.
            byte[] buf = new byte[2048];    // Buffer de leitura para salvar os dados do arquivo binário

            RZ_nome = tbRZ.Text;
            // Faz a leitura de todos os arquivos binários, verificando apartir da imagem de numero 1
            if (!VerificaArquivos(RZ_nome, ref NSerie, ref NS_num, ref numero_imagem))
                error = true;
            // Verifica se o número de série foi encontrado nas imagens
            if (NS_num == false)
            {
                // This test runs even when VerificaArquivos failed, so without a serial number
                // nothing is written.
                MessageBox.Show("Não foi possível obter o número de série do ECF!", "Erro:");
                return;
            }
            // Caminho do arquivo de redução Z, que deve ficar dentro do diretorio dos arquivos binários
            string RZ_arquivo = Path.Combine(ipath, NSerie + "_" + RZ_nome + ".RZ");
            // The serial number comes from image data; the check keeps a value containing
            // separators or ".." from placing the .RZ outside ipath.
            if (!error && !DentroDoDiretorio(ipath, RZ_arquivo))
            {
                MessageBox.Show("Número de série inválido para o nome do arquivo: " + NSerie, "Erro:");
                error = true;
            }
            // Caso não tenha ocorrido nenhum erro nas tarefas acima ( Leitura de parâmetro na imagem ) do diretorio
            if (!error)
            {
                // Atualiza a caixa de texto com o número de série encontrado
                tbNS.Text = NSerie;
                // Inicializa o FileStream com os dados que estão armazenados no diretorio dos arquivos binários gerados pelo dispositivo
                System.IO.FileStream RZ_stream = new System.IO.FileStream(RZ_arquivo, System.IO.FileMode.Create);
                // Inicializa a classe de gravação do arquivo
                System.IO.BinaryWriter RZ_Writer = new System.IO.BinaryWriter(RZ_stream, System.Text.Encoding.Default);
                // Atualiza o valor progressbar, de forma que represente dinamicamento a 
                progressBar1.Minimum = 1;
                // numero_imagem is at least 1 here, since without an error VerificaArquivos found
                // the last image, so Value = x stays within Minimum and Maximum.
                progressBar1.Maximum = numero_imagem;
                // The finally closes the writer before the delete below, which cannot remove a
                // file that is still open.
                try
                {
                    // Faz o Loop em todas as imagens
                    for (x = 1; x <= numero_imagem; x++)
                    {
                        // Obtém o caminho e o nome de cada arquivo de imagem com extensão .bin
                        NomeArq = Path.Combine(ipath_temp, RZ_nome + "_" + string.Format("{0:00000}", x) + @".bin");
                        // Atualiza a progressBar
                        progressBar1.Value = x;
                        // A missing image stops the merge and the partial .RZ is deleted.
                        if (!System.IO.File.Exists(NomeArq))
                        {
                            MessageBox.Show("Não foi possível abrir o arquivo:" + Environment.NewLine + "\"" + NomeArq + "\"", "Erro:");
                            error = true;
                            break;
                        }
                        // Files shorter than the header write nothing here; VerificaArquivos has
                        // already rejected them.
                        int tam;
                        using (System.IO.BinaryReader READ_RZ = new System.IO.BinaryReader(System.IO.File.Open(NomeArq, System.IO.FileMode.Open)))
                            tam = READ_RZ.Read(buf, 0, buf.Length);
                        // Verifica o tamanho do buffer para que na há algum tipo de problema com o arquivo binário
                        if (tam >= 16)
                        {
                            // Verifica se o buffer esta compactado
                            if ((buf[9] & 0x40) > 0)
                            {
                                // Cria os buffers para expandir os dados recebidos no formato Zip
                                byte[] buf_zip = new byte[tam - 16];
                                // Payload after the 16-byte header is expanded into 5120 bytes and
                                // written before its length is checked; on a mismatch with bytes
                                // 10-11 (0x00, 0x04 means 1024) the loop stops and the partial
                                // file is deleted.
                                byte[] buf_unzip = new byte[5120];
                                // Copia os dados do buffer para expandir
                                System.Array.Copy(buf, 16, buf_zip, 0, tam - 16);
                                // expande os dados referes ao arquivo Zip
                                int length = LZ_Uncompress(buf_zip, buf_unzip, tam - 16);
                                // grava os dados retirados do arquivo compactado
                                RZ_Writer.Write(buf_unzip, 0, length);
                                // verifica se o tamanho do dado na decodificado na compactação é o mesmo do expandido para verificar se todos os dados foram extraidos corretamente
                                if (buf[10] + buf[11] * 256 != length)
                                {
                                    MessageBox.Show("Erro no tamanho do buffer");
                                    error = true;
                                    break;
                                }
                            }
                            else // caso o buffer esteja fora do formato Zip
                            {
                                // Grava apenas os dados relativos ao arquivo retirado do dispositivo com exceção aos dados do cabeçalho do dispositivo(16 bytes)
                                RZ_Writer.Write(buf, 16, tam - 16);
                            }
                        }
                    }
                }
                finally
                {
                    // fecha o arquivo que foi gerado da redução Z
                    RZ_Writer.Close();
                }
                // remove o arquivo incompleto caso tenha ocorrido algum erro na gravação
                if (error)
                    System.IO.File.Delete(RZ_arquivo);
            }
            // caso nenhum erro tenha ocorrido na geração da redução Z
            if (!error)
            {
                // informa o nome e local que foi gerada a redução Z
                // Esse local pode ser alterado no arquivo ini
                //   [Configuracao]
                //   path=Arquivos Binários
                DialogResult result = MessageBox.Show("Arquivo gerado: " + NSerie + "_" + RZ_nome + ".RZ " +
                                        Environment.NewLine + Environment.NewLine + "Deseja remover os arquivos temporários ?",
                                        "Redução Z recuperada com sucesso!", MessageBoxButtons.YesNo);
                // Only the temporary .bin files of this reduction, 1 to numero_imagem, are
                // removed; missing ones are skipped.
                if (result == DialogResult.Yes)
                {
                    // Faz a remoção do diretorio de todos os arquivos binários de imagens
                    for (x = 1; x <= numero_imagem; x++)
                    {
                        progressBar1.Value = x;
                        NomeArq = Path.Combine(ipath_temp, RZ_nome + "_" + string.Format("{0:00000}", x) + @".bin");
                        if (System.IO.File.Exists(NomeArq))
                        {
                            System.IO.File.Delete(NomeArq);
                        }
                    }
                }
                progressBar1.Value = 1;
            }
             // Resets the bar to its Minimum on every path, including errors.
             progressBar1.Value = 1;
        }

        // Verifica se o caminho informado fica dentro do diretorio base
        private static bool DentroDoDiretorio(string diretorio, string caminho)
        {
            try
            {
                // The trailing separator keeps "C:\base" from matching "C:\basement\x"; the
                // comparison ignores case, as Windows paths do.
                string baseFull = Path.GetFullPath(diretorio).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(caminho);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path GetFullPath cannot resolve counts as outside.
                return false;
            }
        }

        // Botão que faz a leitura do Datamatrix
        private void button1_Click(object sender, EventArgs e)
        {
            // ShowDialog returns only after the reader closes; RDZ is static there, so a previous
            // session's value can come back.
            Leitura.Form1 leitura = new Leitura.Form1();
            leitura.path = ipath_temp;
            leitura.ShowDialog();
            if (leitura.RDZ != "")
            {
                tbRZ.Text = leitura.RDZ;
                btValida.Enabled = true;
            }
        }

        // função que faz a recuperação dos dados da redução Z
        public bool VerificaArquivos(string RZ, ref string NUMERO_SERIE, ref bool ns, ref int numero_imagens)
        {
            // Walks images from 1 until one with bit 0x80 clear, at most 65535; returns false at
            // the first missing or shorter-than-header file. numero_imagens is set only when the
            // last image is found.
            int x;
            bool ultima = false;
            string NomeArq = "";
            byte[] buf = new byte[2048];

            // FAz leitura dos arquivos apartir da imagem 1 é caso o sistema identifique que é a ultima, para o loop
            for (x = 1; x <= 65535 && !ultima; x++)
            {

                NomeArq = Path.Combine(ipath_temp, RZ + @"_" + String.Format("{0:00000}", x) + @".bin");
                if (!System.IO.File.Exists(NomeArq))
                {
                    MessageBox.Show("Não foi possível abrir os dados referentes a imagem " + x);
                    return false;

                }
                System.IO.BinaryReader Input = new System.IO.BinaryReader(System.IO.File.Open(NomeArq, System.IO.FileMode.Open));
                int tam = Input.Read(buf, 0, buf.Length);
                if (tam >= 16)
                {
                    // Same rule as in the reader: bit 0x80 clear marks the last image.
                    if ((buf[9] & 0x80) != 0x80)
                    {
                        ultima = true;
                        numero_imagens = x;
                    }
                    // Uncompressed payload is copied as is; both cases are then searched in the
                    // same 5120-byte buffer.
                    byte[] unzipBuf = new byte[5120];
                    if ((buf[9] & 0x40) > 0)
                    {
                        byte[] ZipBuf = new byte[tam - 16];
                        System.Array.Copy(buf, 16, ZipBuf, 0, tam - 16);
                        LZ_Uncompress(ZipBuf, unzipBuf, tam - 16);
                    }
                    else
                    {
                        System.Array.Copy(buf, 16, unzipBuf, 0, tam - 16);
                    }
                    // Verifica os dados do buffer que contém os dados de interesse, para identificar se o arquivo tem o número de série
                    byte[] UN_B_Serie = { 0x40, 0x30, 0x35, 0x7C };
                    byte[] PAF = { 0x0F, 0x46, 0x41, 0x42, 0x3A };

                    // Faz a verificação com relação ao número de série
                    for (int y = 0; y < unzipBuf.Length; y++)
                    {
                        // Every match overwrites NUMERO_SERIE, so the last match across all
                        // scanned images wins. The buffer is decoded as ASCII and the 20
                        // characters after the first "@05|" are taken and trimmed.
                        if ( unzipBuf[y] == UN_B_Serie[0] && unzipBuf[y + 1] == UN_B_Serie[1] && unzipBuf[y + 2] == UN_B_Serie[2] && unzipBuf[y + 3] == UN_B_Serie[3])
                        {
                            ns = true;
                            ASCIIEncoding Serie = new ASCIIEncoding();
                            NUMERO_SERIE = Serie.GetString(unzipBuf);
                            int i_Serie = NUMERO_SERIE.IndexOf("@05|");
                            NUMERO_SERIE = NUMERO_SERIE.Substring(i_Serie + 4, 20);
                            NUMERO_SERIE = NUMERO_SERIE.Trim();
                        }
                        else if (unzipBuf[y] == PAF[0] && unzipBuf[y + 1] == PAF[1] && unzipBuf[y + 2] == PAF[2] && unzipBuf[y + 3] == PAF[3])
                        {
                            ns = true;
                            ASCIIEncoding Serie = new ASCIIEncoding();
                            NUMERO_SERIE = Serie.GetString(unzipBuf);
                            // For this pattern, 43 characters after the first "FAB:" are taken and
                            // trimmed.
                            int i_Serie = NUMERO_SERIE.IndexOf("FAB:");
                            NUMERO_SERIE = NUMERO_SERIE.Substring(i_Serie + 4, 43);
                            NUMERO_SERIE = NUMERO_SERIE.Trim();
                        }    
                    }
                }
                else
                {
                    MessageBox.Show("Tamanho do arquivo inválido! Imagem " + x);
                    // Fecha a leitura do arquivo
                    Input.Close();
                    return false;
                }
                // Fecha a leitura do arquivo
                Input.Close();
            }
            return true;
        }
    }
}
