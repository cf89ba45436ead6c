using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;

using System.Threading;

using Microsoft.Win32;


namespace Leitura
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Static, so the value survives closing this form and outlives every instance in the
        /// process; it stays empty until TrataBuffer has built a file name, and a later dialog that
        /// reads nothing still reports the earlier one.
        /// </summary>
        private static string iRDZ = "";
        /// <summary>
        /// Holds the index of the image whose flag byte has bit 0x80 clear; button2 checks files 1
        /// to fim - 1, so until such an image arrives the check runs until the first missing file.
        /// </summary>
        private int fim = 99999;    // Último binário gravado( a leitura de ser do 1 até o fim - 1 )
        private const int BUFFER_MAX_TAM = 2048;    // Tamanho máximo do buffer da serial
        /// <summary>
        /// Header layout: bytes 0-1 day and month, 2-3 year, 4-6 hour, minute and second, 7-8 image
        /// index, 9 flags, 10-11 expanded size, 12-13 compressed size, 14-15 the 'P' 'E' signature.
        /// </summary>
        private const int TAM_HEADER = 16;          // Tamanho do cabeçalho da leitora
        /// <summary>
        /// Ring buffer filled by the serial event and drained by the timer on the UI thread; iIn,
        /// iOut and iCount may only change while the mutex is held.
        /// </summary>
        private byte[] sBuffer = new byte[BUFFER_MAX_TAM];  // buffer de dados da serial
        public Form1()
        {
            InitializeComponent();
            serial = new SerialPort();   // Inicializa a porta serial
            // Configura o Handler que verifica a chegada de um dado pela serial
            serial.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(serial_DataReceived);
            mutex = new Mutex();         // Inicializa os mutexes
        }

        public string RDZ
        {
            get { return iRDZ; }
            set { iRDZ = value; }
        }

        // trata a propriedade path ( diretótio temporario onde serão gravados os bitmaps )
        public string path
        {
            get { return ipath; }
            set { ipath = value; }
        }

        // Insere os dados recebidos na serial no buffer
        private int InsereBuffer(byte[] buf,int count)
        {
            // Aguarda a disponibilidade do mutex
            mutex.WaitOne();  
            // Verifica o espaço disponível no buffer
            if ( iCount < BUFFER_MAX_TAM )
            {           
                // Loop executa de acordo com a quantidade de dados "count" existentes no buffer
                for (int i = 0; i < count; i++)
                {
                    // armazena os dado relacionado ao indice iIn no buffer de dados
                    sBuffer[iIn++] = buf[i];                 
                    // Verifica o tamanho do buffer
                    if (iIn >= BUFFER_MAX_TAM)
                    {
                        // Caso atinja o tamanho máximo do buffer
                        // Indica que o próximo bit deve ser sobreescrito
                        iIn = 0;
                    }
                    // Incrementa a quantidade de dados armazenados e verifica o tamanho
                    if (++iCount >= BUFFER_MAX_TAM) 
                    {
                        // Caso atinja o tamanho máximo do buffer libera o mutex
                        mutex.ReleaseMutex(); 
                        // informa que não foi possível armazenar
                        return ( -1 );
                    }
                }
            }
            // Libera o mutex
            mutex.ReleaseMutex();
            // Indica sucesso na inserção
            return ( 0 );
        }

        // verifica a quantidade de dados existente no buffer
        private int TamanhoBuffer()
        {
            // The count is read under the mutex, but the serial thread can raise it right after,
            // so callers get a lower bound.
            int tam;
            mutex.WaitOne();
            tam = iCount;
            mutex.ReleaseMutex();
            return ( tam );
        }
        /// <summary>
        /// Copies up to tam bytes in arrival order into buf, which must hold at least tam bytes;
        /// returns how many were copied, 0 when the ring is empty.
        /// </summary>
        private int RetiraBuffer(byte[] buf, int tam)
        {
            int retorno = 0; // contador de dados retirados

            // Aguarda a disponibilidade do mutex
            mutex.WaitOne();  

            // Verifica a quantidade de informações armazenadas
            if (iCount > 0)
            {
                // faz o loop enquanto copia todos os dados solicitados e 
                //existirem dados no buffer
                for (retorno = 0; retorno < tam && iCount > 0;)
                {
                    // armazena o dado relacionado no indicie iOut no primeiro buffer ( buf )
                    buf[retorno] = sBuffer[iOut++];
                    // Verifica o tamanho do buffer
                    if (iOut == BUFFER_MAX_TAM)
                    {
                        // Caso atinja o tamanho máximo do buffer
                        // Indica que o próximo bit deve ser sobreescrito
                        iOut = 0;
                    }
                    // Incrementa a quantidade de dados retirados e decrementa a quantidade existente no buffer
                    retorno++; iCount--;
                }
            }
            // Libera o mutex
            mutex.ReleaseMutex();

            // retorna a quantidade de dados que foram retirados do buffer
            return ( retorno );
        }
        // Devolve ao início do buffer os dados retirados a mais ( pertencem à próxima imagem )
        private int DevolveBuffer(byte[] buf, int ini, int tam)
        {
            // Aguarda a disponibilidade do mutex
            mutex.WaitOne();
            // Verifica o espaço disponível no buffer
            if (iCount + tam > BUFFER_MAX_TAM)
            {
                // Nothing has been changed yet, so on -1 the ring is exactly as before and the
                // caller keeps the surplus.
                mutex.ReleaseMutex();
                return ( -1 );
            }
            // Recua o indice de saída e copia os dados na ordem em que foram recebidos
            iOut = (iOut - tam + BUFFER_MAX_TAM) % BUFFER_MAX_TAM;
            // iOut has already been moved back by tam, so the bytes land in front of the remaining
            // data in their original order. Example: iOut 5, tam 10 gives (5 - 10 + 2048) % 2048 =
            // 2043, filling 2043..2047 and then 0..4.
            for (int i = 0; i < tam; i++)
            {
                sBuffer[(iOut + i) % BUFFER_MAX_TAM] = buf[ini + i];
            }
            // Counting them back makes the next RetiraBuffer return these bytes first, so the next
            // image starts on its header.
            iCount += tam;
            // Libera o mutex
            mutex.ReleaseMutex();
            return ( 0 );
        }
        // Função que trata os dados recebidos na porta serial
        private void serial_DataReceived(object sender,
                           System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // faz um cast para obter os parametros da porta serial
            SerialPort sp = (SerialPort)sender;
            // aloca um buffer onde serão armazenados os dados do buffer da porta serial
            byte[] buf = new byte[sp.BytesToRead];
            // obtém os dados da serial e armazena a quantidade de dados obtida
            int r = sp.Read(buf, 0, buf.Length);
            // Insere os dados recebidos no buffer
            InsereBuffer(buf,r);

        }

        /// <summary>
        /// The caption doubles as the open/closed state; Form1_Load and Form1_FormClosed call this
        /// handler and test the same texts, so changing "&amp;Abre" or "&amp;Fecha" breaks them.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // verifica se a porta serial aberta(&fecha) ou fechada(&Abre)
            if ( button1.Text == "&Abre" )
            {
                // Verifica se alguma porta foi selecionada
                if ( comboBox1.Text == "" )
                {
                    MessageBox.Show("Nenhuma porta selecionada!");
                    return;
                }
                // Verifica a porta selecionada no comboBox
                int Porta;
                // Accepts "COM" in any case followed by an integer, e.g. "com3" gives Porta 3,
                // while "CO" and "COMX" are rejected; the length test must come first or Substring
                // throws.
                if ( comboBox1.Text.Length < 3 || comboBox1.Text.Substring(0,3).ToUpper() != "COM" || !int.TryParse( comboBox1.Text.Substring(3),out Porta ))
                {
                    MessageBox.Show("Porta inválida!");
                    return;
                }
                // Grava a configuração da porta serial no registro
                RegistryKey reg = Registry.CurrentUser.CreateSubKey("Software\\Cyravia\\" + Application.ProductName);
                // Stored under the combo box's Name so Form1_Load can read it back; it is saved
                // before Open, so a port that fails to open is still the startup choice.
                reg.SetValue(comboBox1.Name, comboBox1.Text);
                reg.Close();

                // Altera o botão para fechar
                button1.Text = "&Fecha";
                // Inativa o combo box de seleção de porta
                comboBox1.Enabled = false;
                // Inicializa os dados a serem recebidos da porta serial
                iIn = iOut = iCount = 0;
                // Configura a porta serial
                serial.BaudRate = 9600;
                // 9600 baud, 8 data bits, no parity, one stop bit are fixed; the reader has to use
                // the same settings.
                serial.DataBits = 8;
                serial.Parity = Parity.None;
                serial.StopBits = StopBits.One;
                serial.PortName = comboBox1.Text;
                // On failure the caption and combo box go back to the closed state so another
                // click can retry.
                try
                {
                    // abre a porta serial
                    serial.Open();
                }
                catch ( Exception ex )
                {
                    // Caso ocorra algum erro informa
                    MessageBox.Show(ex.Message);
                    // Altera o botão para abrir
                    button1.Text = "&Abre";
                    // Habilita o combo box
                    comboBox1.Enabled = true;
                }
            }
            else
            {
                // fecha a porta serial
                button1.Text = "&Abre";
                comboBox1.Enabled = true;
                // After Close no more data arrives, but bytes already in sBuffer stay there and
                // are still handled by the timer.
                serial.Close();
            }
        }

        /// <summary>
        /// The timer is off while a tick works, so no second tick starts during the wait of up to 2
        /// s inside TrataBuffer; the Mono call passes null event args, which serial_DataReceived
        /// does not read.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // desabilita o timer
            timer1.Enabled = false;
            // No Mono o evento DataReceived nunca é disparado: entrega ao Handler os dados que aguardam na porta
            if (Type.GetType("Mono.Runtime") != null && serial.IsOpen && serial.BytesToRead > 0) serial_DataReceived(serial, null);
            // Everything buffered is taken at once and assumed to begin with a header; fewer than
            // 17 bytes are left for a later tick.
            int tam;
            // verifica a quantidade de dados no buffer e desprez o tamanho do cabeçalho da imagem ( 16 bytes )
            if ((tam = TamanhoBuffer()) > TAM_HEADER)
            {
                // Aloca buffer a ser retirado do buffer com tamanho obtido acima
                byte[] buf = new byte[tam];
                // Obtém os dados do buffer
                if ( ( tam = RetiraBuffer(buf, tam)) > 0 )
                {
                    // The finally only restores the timer; an exception from writing the file
                    // still propagates out of the tick.
                    try
                    {
                        // Caso exista algo no buffer faz o tratamento da informação recebida
                        TrataBuffer(buf,tam);
                    }
                    finally
                    {
                        // Habilita o timer mesmo que a gravação do arquivo falhe
                        timer1.Enabled = true;
                    }
                }
            }
            // Habilita o timer
            timer1.Enabled = true;
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // fecha a porta caso aberta
            if ( button1.Text == "&Fecha" )
            {
                // A null sender is enough, since button1_Click only looks at the caption.
                button1_Click(null, null);
            }
        }

        /// <summary>
        /// Essa função verifica o buffer recebido pela serial e grava em arquivo
        /// </summary>
        /// <param name="buffer">Buffer a ser tratado</param>
        /// <param name="tam">Tamanho do buffer</param>
        /// <returns>true: caso tenha tratato a imagem corretamente; false: caso contrário</returns>
        private bool TrataBuffer(byte[] buffer,int tam )
        {
            // Verifica a assinatura da leitora PE
            if ( buffer[14] == 'P' && buffer[15] == 'E' )
            {
                // tamanho total do buffer
                int tam_total;
                // Obtém os dados referentes a data
                int Day = buffer[0];
                int Month = buffer[1];
                // Two-byte fields are little-endian: bytes 0x34 and 0x12 give 0x34 + 0x12 * 256 =
                // 0x1234.
                int Year =  buffer[2] + (buffer[3]*256);
                // Obtém os dados referentes a hora
                int Hour = buffer[4];
                int Minute = buffer[5];
                int Second = buffer[6];
                // Obtém o indicie da imagem
                int indice = buffer[7] + ( buffer[8] * 256);
                // Obtem a informação referente a última foto
                int tp = buffer[9];
                // Obtém o tamanho dos dados expandidos
                int tam_expandido = buffer[10] + ( buffer[11] * 256 );
                // Obtém o tamanho do buffer
                int tam_buffer = buffer[12] + ( buffer[13] * 256 );
                // Verifica se o buffer foi compactado
                if ( ( tp & 0x40 ) == 0 )
                {
                    // calcula o tamanho do buffer 
                    tam_total = tam_expandido + TAM_HEADER;
                }
                else
                {
                    // calcula o tamanho do buffer 
                    tam_total = tam_buffer + TAM_HEADER;
                }
                // Verifica se é a ultima imagem
                if ( ( tp & 0x80 ) == 0 )
                {
                    // Only the image whose bit 0x80 is clear sets fim; images with it set leave
                    // the previous value.
                    fim = indice;
                }
                // Verifica se o tamanho obtido no header esta de acordo com o resultado da leitura
                if ( tam_total != tam )
                {
                    // Atende a forma diferente como a leitora trata o tamanho da imagem
                    // caso esteja compactada
                    int ini_time = System.Environment.TickCount;
                    // Collects more data until the header's size is reached or 2000 ms pass. The
                    // size is the compressed size when bit 0x40 is set, otherwise the expanded
                    // one, plus 16: a compressed size of 800 means 816 bytes. The loop runs on the
                    // UI thread, so the form does not respond while it waits.
                    do
                    {
                        int aux;
                        if ( ( aux = TamanhoBuffer() ) > 0 )
                        {
                            byte[] buffer1 = new byte[aux];
                            // Obtém os dados do buffer
                            RetiraBuffer(buffer1, aux);

                            // Faz uma cópia dos dados
                            byte[] buffer2 = new byte[tam + aux];
                            // Older bytes first, then the new ones, so arrival order is kept.
                            System.Buffer.BlockCopy(buffer, 0, buffer2, 0, tam);
                            System.Buffer.BlockCopy(buffer1, 0, buffer2, tam, aux);

                            // Faz atualização do ponteiro
                            buffer = buffer2;
                            tam += aux;
                        }

                    } while (ini_time + 2000 >= System.Environment.TickCount && tam < tam_total);
                    // Os dados além do tamanho da imagem já são da próxima: voltam ao buffer
                    if ( tam > tam_total && DevolveBuffer(buffer, tam_total, tam - tam_total) == 0 )
                    {
                        // Example: 900 bytes collected for an 816-byte image push 84 bytes from
                        // offset 816 back to the ring. If the push-back fails, tam stays larger
                        // and the image is rejected below.
                        tam = tam_total;
                    }
                    // Still too short after the timeout, or too long: nothing is written and the
                    // bytes already taken are dropped.
                    if ( tam_total != tam )
                    {
                        listBox1.Items.Add("tamanho do buffer inválido");
                        CheckScroll();
                        return ( false );
                    }
                }
                // Prepara a string referente a data e hora da imagem
                string aux_file = string.Format("{0:0000}", Year);
                // Name format is yyyyMMdd_hhmmss_NNNNN.bin; RDZ keeps the first 15 characters,
                // which the main form checks for length and uses to rebuild each file name.
                aux_file += string.Format("{0:00}", Month);
                aux_file += string.Format("{0:00}", Day);
                aux_file += "_";
                aux_file += string.Format("{0:00}", Hour);
                aux_file += string.Format("{0:00}", Minute);
                aux_file += string.Format("{0:00}", Second);
                // Grava o RZ
                iRDZ = aux_file;
                aux_file += "_";
                // prepara a string referente ao nome do arquivo
                aux_file += string.Format("{0:00000}", indice);
                // adiciona a extensão ao nome do arquivo
                aux_file += ".bin";

                // Cria o arquivo para gravação dos dados recebidos
                System.IO.FileStream fp = new System.IO.FileStream( ipath + @"\"+ aux_file, System.IO.FileMode.Create);
                // Inicializa a estrutura que fará a gravação baseada nos bytes do arquivo
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fp, System.Text.Encoding.Default);
                // The whole buffer is written, header included; the main form skips the first 16
                // bytes when it merges.
                try
                {
                    // Grava os dados recebidos no buffer que é um bitmap
                    bw.Write(buffer, 0, tam);
                }
                finally
                {
                    // Fecha o arquivo de gravação
                    bw.Close();
                }
                // Adiciona na mensagem referente a quantidade de bytes gravados a informação do nome do arquivo e diretório onde foi gravado
                listBox1.Items.Add("O arquivo " + aux_file + " foi criado em \"" + ipath +"\"");
                // função Referente ao controle do scroll da listbox
                CheckScroll();

            }
            else
            {
                // Without the signature the bytes already taken from the ring are discarded.
                listBox1.Items.Add("Buffer não reconhecido");
                CheckScroll();
                return ( false );
            }
            return ( true );
        }

        /// <summary>
        /// Keeps the last item visible. Example: client height 251 with item height 13 gives 19
        /// visible rows, so with 25 items TopIndex becomes 6.
        /// </summary>
        private void CheckScroll()
        {
            // quantidade de itens visíveis na listbox
            int visiveis = listBox1.ClientSize.Height / listBox1.ItemHeight;
            if ( listBox1.Items.Count > visiveis )
            {
                listBox1.TopIndex = listBox1.Items.Count - visiveis;
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            RegistryKey reg = Registry.CurrentUser.CreateSubKey("Software\\Cyravia\\" + Application.ProductName);
            if (reg.ValueCount > 0)
            {
                comboBox1.Text = reg.GetValue(comboBox1.Name).ToString();
                // Opens the saved port at startup through the same validation as a click.
                button1_Click(null, null);
            }
            reg.Close();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Verifica se alguma imagem foi decodificada
            if (iRDZ.Equals(""))
            {
                // The form still closes after this message.
                MessageBox.Show("Nenhuma imagem decodificada!");
            }
            else
            {
                // verifica se os arquivos foram criado
                for (int x = 1; x < fim; x++)
                {
                    // PadLeft(5, '0') must produce the same names as "{0:00000}" in TrataBuffer.
                    if (!System.IO.File.Exists( System.IO.Path.Combine(ipath, iRDZ + "_" + x.ToString().PadLeft(5,'0')  +".bin")))
                    {
                        MessageBox.Show("A imagem " + x + " não foi gerada!");
                        return;
                    }
                }
            }
            // fecha a tela de aquisição de imagens
            this.Close();
        }
        
  
    }
}
