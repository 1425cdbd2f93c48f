namespace CommonLib.Models
{
    /// <summary>
    /// Usuário da interface web (tabela UsuariosMonitoramento); Password é o hash guardado.
    /// </summary>
    public class User
    {
        public long IdUser { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Privileges { get; set; }
    }
}
