/*
 * Turns explorer tree nodes into icon bitmaps for WPF bindings. Convert checks whether the bound
 * value is a server node or a repository node, casts its numeric type ID to that node's enum, and
 * picks an application-resource pack URI. Only at the end is the chosen URI wrapped in a
 * BitmapImage. A single static instance is exposed for sharing, and ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dalraren.Servantt.Common.WebServiceDTO;
using System.Windows.Media.Imaging;
using static Dalraren.Servantt.Common.Enums;

namespace Dalraren.Servantt.UI.Forms
{
    [ValueConversion(typeof(string), typeof(bool))]
    public class HeaderToImageConverter : IValueConverter
    {
        /// <summary>
        /// Convert reads nothing but its arguments and keeps no state, so this one instance can
        /// serve any number of bindings.
        /// </summary>
        public static HeaderToImageConverter Instance = new HeaderToImageConverter();

        /// <summary>
        /// Maps a server or repository node to its icon by type; unknown types and other values
        /// give null, so no image is shown.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Stays null when the value is neither node type, so such values fall through to the
            // null check below and give no image.
            Uri image = null;
            // Server nodes are checked first; each DTO type has its own enum, so one numeric ID
            // can mean different things in each.
            if (value is ServerExplorerNode)
            {
                // The cast does not validate the ID. An ID with no matching enum member reaches
                // the default case and returns null.
                switch ((ServerResourceTypeEnum)((ServerExplorerNode)value).ServerResourceTypeID)
                {
                    case ServerResourceTypeEnum.DatabaseServer:
                        image = new Uri("pack://application:,,,/Images/server128a.jpg");
                        break;
                    case ServerResourceTypeEnum.MapFolder:
                    // Map folders and all three virtual roots share the web icon here. Repository
                    // virtual roots, by contrast, get no icon at all.
                    case ServerResourceTypeEnum.VirtualRootFileSystem:
                    case ServerResourceTypeEnum.VirtualRootSQLServer:
                    case ServerResourceTypeEnum.VirtualRootSQLServerRegistered:
                        image = new Uri("pack://application:,,,/Images/web48.jpg");
                        break;
                    // On the server side, drives share the folder icon. A repository drive gets
                    // its own disk-drive icon instead.
                    case ServerResourceTypeEnum.FileSystemDrive:
                    case ServerResourceTypeEnum.FileSystemFolder:
                        image = new Uri("pack://application:,,,/Images/folder.png");
                        break;
                    case ServerResourceTypeEnum.File:
                        image = new Uri("pack://application:,,,/Images/File.png");
                        break;
                    default:
                        return null;
                }
            }
            else
                if (value is RepositoryExplorerNode)
                {
                    // Repository type IDs are cast to RepositoryTypeEnum. A DatabaseServer value
                    // here gets the same image as the server-side DatabaseServer case.
                    switch ((RepositoryTypeEnum)((RepositoryExplorerNode)value).RepositoryTypeID)
                    {
                        case RepositoryTypeEnum.FileSystemFolder:
                        case RepositoryTypeEnum.FileSystemPhysical:
                            image = new Uri("pack://application:,,,/Images/folder.png");
                            break;
                        case RepositoryTypeEnum.File:
                            image = new Uri("pack://application:,,,/Images/File.png");
                            break;
                        case RepositoryTypeEnum.FileSystemDrive:
                            image = new Uri("pack://application:,,,/Images/diskdrive.png");
                            break;

                        //SqlServer

                        case RepositoryTypeEnum.DatabaseServer:
                            image = new Uri("pack://application:,,,/Images/server128a.jpg");
                            break;
                        case RepositoryTypeEnum.MyComputer:
                            image = new Uri("pack://application:,,,/Images/ico_my_computer.png");
                            break;

                        //Virtual
                        case RepositoryTypeEnum.VirtualRootNetwork:
                        case RepositoryTypeEnum.VirtualRootForms:
                        case RepositoryTypeEnum.VirtualRootProjects:

                            // Virtual roots have no icon of their own.
                            return null;
                        default:
                            return null;
                    }
                }

            // Every case in both switches either sets image or returns. Image can therefore only
            // be null here when value was neither ServerExplorerNode nor RepositoryExplorerNode,
            // including a null value.
            if (image == null) return null;

            return new BitmapImage(image);
        }
        /// <summary>
        /// One-way only; the image cannot be mapped back to a node.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
