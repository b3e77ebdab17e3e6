using System.Windows;

// https://stackoverflow.com/questions/3508178/bind-multibinding-bindings-to-observablecollection-or-inotifypropertychanged/3523206#3523206
// <Grid.Resources>
//    <local:BindingProxy x:Key="proxy" Data="{Binding}"/>
// </Grid.Resources>
// <DataGridCheckBoxColumn Binding="{Binding IsChecked}"       Header="Computable" IsReadOnly="False" Width="*">
//   <DataGridCheckBoxColumn.Visibility>
//     <MultiBinding Converter="{x:Static local:ConverterSupported.Default}" Mode="OneWay">
//       <MultiBinding.Bindings>
//         <Binding Path="DataContext"                                         Mode="OneWay" />
//         <Binding Source="{StaticResource proxy}" Path="Data.VersionInfo"    Mode="OneWay" />
//         <Binding Source="{StaticResource proxy}" Path="Data.CommandForward" Mode="OneWay" />
//         <Binding Source="{StaticResource proxy}" Path="Data.CommandReverse" Mode="OneWay" />
//       </MultiBinding.Bindings>
//     </MultiBinding>
//   </DataGridCheckBoxColumn.Visibility>
// </DataGridCheckBoxColumn>

namespace FFMetrics
{
    /// <summary>
    /// Freezable lets a resource inherit the DataContext, so elements outside the visual tree, such
    /// as DataGrid columns, can bind through Data.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this override for cloning and freezing. Returning a plain new
        /// instance is enough because Data is the only state.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
