/*
 * Holds no state; its only constructor does nothing.
 */
using System.Windows;
using Talrelor.Deployment.IQReport.Properties;

namespace Talrelor.Deployment.IQReport
{
    class WizardData
    {
        public WizardData()
        {
        }
    }
}
