/*
 * STAND-IN for the KoSIT validator (validator.jar), which is not in a registry here. It takes the
 * command line the e-invoice plugin calls:
 *   java -jar validator.jar --scenarios FILE --repository DIR --html --output-directory DIR input.xml
 * picks the scenario of scenarios.xml whose match names the input's root element, checks that
 * scenario's XPath rules, writes <input name>-report.html into the output directory naming each
 * rule and its outcome, and exits 0 when all rules hold, 1 when one fails or no scenario matches,
 * 2 on a usage or read error. The manifest's Class-Path names Debian's Saxon-HE, so
 * "java -cp validator.jar net.sf.saxon.Transform" runs the visualization stylesheets.
 */
import java.io.File;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.util.ArrayList;
import java.util.HashMap;
import java.util.Iterator;
import java.util.List;
import java.util.Map;
import javax.xml.XMLConstants;
import javax.xml.namespace.NamespaceContext;
import javax.xml.parsers.DocumentBuilderFactory;
import javax.xml.xpath.XPath;
import javax.xml.xpath.XPathConstants;
import javax.xml.xpath.XPathFactory;
import org.w3c.dom.Document;
import org.w3c.dom.Element;
import org.w3c.dom.NodeList;

public final class Validator {
    public static void main(String[] args) {
        try {
            System.exit(run(args));
        } catch (Exception e) {
            System.err.println("Validation failed: " + e);
            System.exit(2);
        }
    }

    static int run(String[] args) throws Exception {
        String scenarios = null, output = ".", input = null;
        for (int i = 0; i < args.length; i++) {
            switch (args[i]) {
                case "--scenarios" -> scenarios = args[++i];
                case "--output-directory" -> output = args[++i];
                case "--repository" -> i++;
                case "--html" -> { }
                default -> input = args[i];
            }
        }
        if (scenarios == null || input == null) {
            System.err.println("Usage: java -jar validator.jar --scenarios FILE --repository DIR --html --output-directory DIR input.xml");
            return 2;
        }
        Document configuration = parse(new File(scenarios));
        Document invoice = parse(new File(input));
        Element root = invoice.getDocumentElement();
        String rootName = "{" + (root.getNamespaceURI() == null ? "" : root.getNamespaceURI()) + "}" + root.getLocalName();

        Element scenario = null;
        NodeList candidates = configuration.getElementsByTagName("scenario");
        for (int i = 0; i < candidates.getLength() && scenario == null; i++) {
            Element candidate = (Element) candidates.item(i);
            if (candidate.getAttribute("match").equals(rootName)) scenario = candidate;
        }

        StringBuilder rows = new StringBuilder();
        boolean accepted = scenario != null;
        String title = "Kein passendes Pruefszenario fuer " + rootName;
        if (scenario != null) {
            title = scenario.getAttribute("name");
            XPath xpath = XPathFactory.newInstance().newXPath();
            xpath.setNamespaceContext(namespaces(scenario));
            NodeList rules = scenario.getElementsByTagName("rule");
            for (int i = 0; i < rules.getLength(); i++) {
                Element rule = (Element) rules.item(i);
                boolean holds = (Boolean) xpath.evaluate(rule.getAttribute("test"), invoice, XPathConstants.BOOLEAN);
                accepted &= holds;
                rows.append("<tr class=\"").append(holds ? "passed" : "failed").append("\"><td>").append(escape(rule.getAttribute("id")))
                    .append("</td><td>").append(escape(rule.getTextContent().trim())).append("</td><td>")
                    .append(holds ? "erfuellt" : "verletzt").append("</td></tr>\n");
            }
        }

        String name = new File(input).getName().replaceFirst("\\.[^.]*$", "");
        String html = "<!doctype html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><title>Pruefbericht " + escape(name) + "</title></head><body>\n"
            + "<h1>Pruefbericht</h1>\n<p>Szenario: " + escape(title) + "</p>\n"
            + "<p>Ergebnis: <strong>" + (accepted ? "accepted" : "rejected") + "</strong></p>\n"
            + "<table><tr><th>Regel</th><th>Beschreibung</th><th>Ergebnis</th></tr>\n" + rows + "</table>\n</body></html>\n";
        File directory = new File(output);
        directory.mkdirs();
        Files.writeString(new File(directory, name + "-report.html").toPath(), html, StandardCharsets.UTF_8);
        return accepted ? 0 : 1;
    }

    static NamespaceContext namespaces(Element scenario) {
        Map<String, String> prefixes = new HashMap<>();
        NodeList declared = scenario.getElementsByTagName("namespace");
        for (int i = 0; i < declared.getLength(); i++) {
            Element namespace = (Element) declared.item(i);
            prefixes.put(namespace.getAttribute("prefix"), namespace.getTextContent().trim());
        }
        return new NamespaceContext() {
            public String getNamespaceURI(String prefix) { return prefixes.getOrDefault(prefix, XMLConstants.NULL_NS_URI); }
            public String getPrefix(String uri) { return null; }
            public Iterator<String> getPrefixes(String uri) { return new ArrayList<String>().iterator(); }
        };
    }

    static Document parse(File file) throws Exception {
        DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
        factory.setNamespaceAware(true);
        factory.setFeature("http://apache.org/xml/features/disallow-doctype-decl", true);
        factory.setXIncludeAware(false);
        factory.setExpandEntityReferences(false);
        return factory.newDocumentBuilder().parse(file);
    }

    static String escape(String text) {
        return text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;");
    }
}
