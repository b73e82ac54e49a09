/*
 * Super-admin contract: log in, then display, print or export reports by page.
 */
using System;
using System.Collections.Generic;

namespace SuperAdmin
{
    public interface ISuperAdmin
    {
        void Login();

        List<Object> DisplayReport();

        void PrintReport();

        void ExportReport(int page);
    }
}
