/*
 * Finds IAzureInstaller exports via MEF in base-directory assemblies whose file names match a
 * mask, then runs them. The constructor fills Installers by composition; Install calls each one in
 * enumeration order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using WelteLio.Utils;

namespace WelteLio.Installer {
    public class AzureInstaller {

        [ImportMany()]
        public IEnumerable<IAzureInstaller> Installers { get; set; }

        public AzureInstaller(string mask) {
            
            // A null or blank mask becomes "*", so every file is scanned.
            if(String.IsNullOrWhiteSpace(mask)) { mask = "*"; }

            var catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, mask));
            var container = new CompositionContainer(catalog);
            container.ComposeParts(this);

        }

        public void Install() {

            if(this.Installers == null) { return; }

            foreach(var installer in Installers) {
                installer.Install();
            }

        }

    }
}
