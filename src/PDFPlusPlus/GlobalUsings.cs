// pdftron.PDF has an Action type too; where both namespaces are imported, Action is System.Action.
global using Action = System.Action;
