using System.ComponentModel;
using System.ServiceProcess;

namespace Galsanor.DAS
{
	/// <summary>
	/// Представление класса системной службы в среде времени выполнения
	/// </summary>
    public class OpcService : ServiceBase
	{
        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Конструктор класса системной службы
        /// </summary>
		public OpcService()
		{
            InitializeComponent();
		}

        /// <summary>
        /// Обработка команды запуска службы. Запуск центра обработки данных DAS
        /// </summary>
        /// <param name="args">Параметры командной строки</param>
        protected override void OnStart(string[] args)
		{
			// Logged before the server is started, so the command is recorded even if startup
			// throws.
			Core.DataServer.LogSys("получена команда запуска системной службы", "");
			// ServiceName must match the name the service is installed under, or the service
			// control manager cannot dispatch to it.
			DasMain.Run();
		}

        /// <summary>
        /// Обработка команды остановки службы. Остановка центра обработки данных DAS
        /// </summary>
		protected override void OnStop()
		{
			// Logged before stopping, so the command is recorded even if shutdown throws.
			Core.DataServer.LogSys("получена команда останова системной службы", "");
            DasMain.Stop();
		}
        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds components, so the null check is
            // required.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Called on both paths so ServiceBase always releases its own resources.
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "OPC сервер ЛОГИКА";
        }

        #endregion
	}
}
