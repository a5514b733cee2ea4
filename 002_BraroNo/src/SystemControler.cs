/*
 * Holds one static instance of a view model whose init-success flag notifies bindings when it
 * changes.
 */
using BraroNo.ViewModels;
using Xamarin.Forms;

namespace BraroNo
{
    /// <summary>
    /// 系统级的控制器，应该是单例的
    /// </summary>
    public class SystemControler:BaseViewModel
    {
        /// <summary>
        /// 单例模式的实现
        /// </summary>
        private static readonly SystemControler instance = new SystemControler();

        /// <summary>
        /// 不管怎么样，构造函数必须是私有的
        /// </summary>
        private SystemControler()
        {
        }

        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns>唯一的Instance</returns>
        public static SystemControler GetInstance()
        {
            return instance;
        }
           
        private bool so;

        /// <summary>
        /// 系统是否初始化完成
        /// </summary>
        public bool IsInitSucc
        {
            get { return so; }
            set
            {
                // Assigning the same value raises no PropertyChanged, so listeners see only real
                // transitions.
                if (so == value)
                    return;

                so = value;
                OnPropertyChanged();
            }
        }
    }
}
