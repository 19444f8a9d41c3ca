using System.Windows;

namespace Bank2Excel {

    public partial class App : Application {
    }
}
