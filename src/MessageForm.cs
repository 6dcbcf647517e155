/*
 * Shows a text file read-only in a small fixed-size form. The constructor builds the controls,
 * then puts the file name in the title and the whole file text in a docked, scrolling text box.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace EvtaTra
{
    /// <summary>
    /// 查看更新内容的小窗口
    /// </summary>
    public class MessageForm : Form
    {
        private IContainer components = null;
        private TextBox content;

        /// <param name="path">版本信息文件路径</param>
        public MessageForm(string path)
        {
            InitializeComponent();
            this.Text = Path.GetFileName(path);
            content.Text = File.ReadAllText(path);
        }

        /// <summary>
        /// 释放窗体
        /// </summary>
        /// <param name="disposing">释放窗体标记</param>
        protected override void Dispose(bool disposing)
        {
            // Nothing shown ever assigns components, so only the base disposal does work here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 窗体的初始化
        /// </summary>
        private void InitializeComponent()
        {
            this.content = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // content
            // 
            this.content.BackColor = System.Drawing.Color.WhiteSmoke;
            this.content.Dock = System.Windows.Forms.DockStyle.Fill;
            this.content.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.content.Multiline = true;
            this.content.Name = "content";
            this.content.ReadOnly = true;
            this.content.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.content.TabIndex = 0;
            // 
            // MessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(420, 300);
            this.Controls.Add(this.content);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
