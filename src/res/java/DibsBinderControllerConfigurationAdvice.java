package com.torletec.vault.dibs;

import org.springframework.core.Ordered;
import org.springframework.core.annotation.Order;
import org.springframework.web.bind.WebDataBinder;
import org.springframework.web.bind.annotation.ControllerAdvice;
import org.springframework.web.bind.annotation.InitBinder;

/**
 * Forbids binding request parameters to class-loader properties in every controller.
 */
@ControllerAdvice
@Order(Ordered.LOWEST_PRECEDENCE)
public class DibsBinderControllerConfigurationAdvice {

    @InitBinder
    public void setAllowedFields(WebDataBinder dataBinder) {
        dataBinder.setDisallowedFields("class.*", "Class.*", "*.class.*", "*.Class.*");
    }
}
