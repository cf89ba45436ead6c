using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarreNix.Tests
{
    // Base dos testes: cada teste roda numa pasta de trabalho nova (o programa usa caminhos relativos)
    public abstract class Apoio : IDisposable
    {
        protected const string RZ = "20261213_101500";
        protected const string TRABALHO = "Arquivos de Trabalho";   // pasta de trabalho padrão do programa
        protected readonly string pasta;
        private readonly string anterior = Environment.CurrentDirectory;

        protected Apoio()
        {
            pasta = Path.Combine(Path.GetTempPath(), "garrenix_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            Environment.CurrentDirectory = pasta;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = anterior;
            Directory.Delete(pasta, true);
        }

        protected static object Chama(object alvo, string metodo, params object[] args)
        {
            try { return alvo.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(alvo, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        protected static T Campo<T>(object alvo, string nome)
        {
            return (T)alvo.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(alvo);
        }

        // Executa a ação e, de um Timer que roda dentro do laço modal, responde às caixas de mensagem
        // (guardando seus textos) e entrega à função as outras janelas novas
        protected static List<string> Executa(Action acao, DialogResult resposta = DialogResult.OK, Action<Form> janela = null)
        {
            var textos = new List<string>();
            var vistas = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var abertas = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !vistas.Contains(f)).ToList();
                var caixas = abertas.Where(f => f.GetType().Name == "MessageBoxForm").ToList();
                foreach (Form f in caixas)
                {
                    vistas.Add(f);
                    textos.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = resposta;
                }
                // As outras janelas só depois que nenhuma caixa de mensagem estiver aberta
                if (caixas.Count == 0 && janela != null)
                    foreach (Form f in abertas)
                    {
                        vistas.Add(f);
                        janela(f);
                    }
            };
            timer.Start();
            try { acao(); }
            finally { timer.Dispose(); }
            return textos;
        }

        // Quadro da leitora: cabeçalho de 16 bytes ( data e hora de RZ, índice, flags, tamanhos, 'P','E' ) + dados
        protected static byte[] Quadro(int indice, int flags, byte[] dados, int expandido)
        {
            byte[] q = new byte[16 + dados.Length];
            byte[] cab = { 13, 12, 2026 & 0xFF, 2026 >> 8, 10, 15, 0, (byte)indice, (byte)(indice >> 8), (byte)flags,
                           (byte)expandido, (byte)(expandido >> 8), (byte)dados.Length, (byte)(dados.Length >> 8), (byte)'P', (byte)'E' };
            cab.CopyTo(q, 0);
            dados.CopyTo(q, 16);
            return q;
        }

        [DllImport("liblzf.so.1")]
        private static extern uint lzf_compress(byte[] entrada, uint tamEntrada, byte[] saida, uint tamSaida);

        protected static byte[] Compacta(byte[] dados)
        {
            byte[] saida = new byte[dados.Length];
            uint n = lzf_compress(dados, (uint)dados.Length, saida, (uint)saida.Length);
            Assert.True(n > 0);
            return saida.Take((int)n).ToArray();
        }
    }
}
