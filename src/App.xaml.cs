using System.Windows;

namespace ExifWork {
    public partial class App : Application {

    }
}
