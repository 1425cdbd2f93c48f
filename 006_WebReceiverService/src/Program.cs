using System;

namespace WebReceiverService
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
