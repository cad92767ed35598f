using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace TorroRia.Update
{
    /// <summary>
    /// Base window of the updater, answering service requests from App's services
    /// </summary>
    public class CustomWindow : Window
    {
        public T GetService<T>()
        {
            return App.Services.GetService<T>();
        }
    }
}
