/*
 * Holds a user id, email, remember-me flag, a code and a date for the 2Fa step.
 */
using System;

namespace AlraNix.Domain.ViewModels
{
    public class User2FaView
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public bool RememberMe { get; set; }
        public string Code { get; set; }
        public DateTime Date { get; set; }
    }
}
