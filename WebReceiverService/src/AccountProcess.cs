/*
 * Keeps an in-memory table of account codes keyed by central id and partition, mirroring each
 * update to the database before changing the table. The class acts as a singleton because every
 * constructor call overwrites the static instance. Both list getters hand out the same live list,
 * so callers see later Add changes.
 */
using CommonLib.Models;
using Lorrevio.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebReceiverService
{
    public class AccountProcess
    {
        /// <summary>
        /// Set by the constructor, so the most recently built object is the one GetInstance
        /// returns.
        /// </summary>
        private static AccountProcess instance;
        private readonly List<ContaCentral> listContas = new List<ContaCentral>();

        public AccountProcess()
        {
            instance = this;
        }

        public static AccountProcess GetInstance()
        {
            if (instance == null) new AccountProcess();
            return instance;
        }

        public List<ContaCentral> GetList()
        {
            return listContas;
        }

        /// <summary>
        /// Persists first, then updates the matching entry in place or appends a new one, so there
        /// is at most one entry per central id and partition pair.
        /// </summary>
        public void Add(int idCentral, string conta, uint particao, DateTime date)
        {
            // salva no banco
            ContaController.UpdateConta(idCentral, particao, conta);

            // atualiza a lista temporária
            var account = listContas.Find(c => idCentral == c.IdCentral && particao == c.Particao);
            if (account != null)
            {
                account.Conta = conta;
                account.Particao = particao;
                account.LastEvent = date;
            }
            else
            {
                listContas.Add(new ContaCentral
                {
                    IdCentral = idCentral,
                    Conta = conta,
                    Particao = particao,
                    LastEvent = date
                });
            }
        }

        /// <summary>
        /// Returns "0000" when no entry matches; if several matched, the loop would keep the last
        /// one's Conta.
        /// </summary>
        public string GetConta(int idCentral, int particao)
        {
            string ret = "0000";
            foreach (var item in listContas.Where(x => (x.IdCentral == idCentral) && (x.Particao == particao)))
            {
                ret = item.Conta;
            }

            return ret;
        }

        public List<ContaCentral> GetContasFromCentralList()
        {
            return listContas;
        }
    }
}
